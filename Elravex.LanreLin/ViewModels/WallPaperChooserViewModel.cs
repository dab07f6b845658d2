/*
 * Offers three built-in wallpaper themes and tracks the selected one, saving it in Config under
 * CurrentTheme. The saved theme is read lazily on first access, parsed from JSON and mapped back
 * by Name to a built-in instance when one matches. Setting it raises a change notification on the
 * UI dispatcher and then writes it back.
 */
using Elravex.Model;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;

namespace Elravex.LanreLin.ViewModels
{
    public class WallPaperChooserViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Name is the key that maps a saved theme back to this instance and to the two built-ins
        /// below.
        /// </summary>
        private readonly WallPaper _defaultWallPaper = new WallPaper()
            {
                Name = "默认主题",
                ExampleImage = "Assets/PanoramaBackground.jpg",
                PanoramaImage = "Assets/PanoramaBackground.jpg",
                SubPageImage = "Assets/SubPageBackGround.jpg",
            };

        private readonly WallPaper _blueWallPaper = new WallPaper()
        {
            Name = "蓝色主题",
            ExampleImage = "Assets/ThemeBg/bg1.jpg",
            SubPageImage = "Assets/ThemeBg/bg1-s.jpg",
            PanoramaImage = "Assets/ThemeBg/bg1.jpg",
        };

        private readonly WallPaper _greenWallPaper = new WallPaper()
        {
            Name = "绿色主题",
            ExampleImage = "Assets/ThemeBg/bg2.jpg",
            SubPageImage = "Assets/ThemeBg/bg2-s.jpg",
            PanoramaImage = "Assets/ThemeBg/bg2.jpg",
        };

        private WallPaper _currentWallPaper;
        private ObservableCollection<WallPaper> _systemWallPapers;

        /// <summary>
        /// Stores ToString output, which GetCurrentWallPaper later parses as WallPaper JSON, so the
        /// two depend on ToString producing that form; a null theme writes nothing.
        /// </summary>
        private void SaveCurrentWallPaperAsync()
        {
            if (this._currentWallPaper != null)
            {
                string aa = this._currentWallPaper.ToString();
                Config.SetConfig("CurrentTheme", aa);
            }
        }

        /// <summary>
        /// Returns null when nothing is stored, the text is empty, or parsing or UnescapeString
        /// throws: the inner catch covers bad JSON and the outer one any other failure, so callers
        /// need only a null check.
        /// </summary>
        private WallPaper GetCurrentWallPaper()
        {
            string saveValue = Config.GetConfig<string>("CurrentTheme", null);
            if (string.IsNullOrEmpty(saveValue))
            {
                return null;
            }
            WallPaper wallPaper;
            try
            {
                using (var dataStream = new MemoryStream(Encoding.UTF8.GetBytes(saveValue)))
                {
                    var dcjs = new DataContractJsonSerializer(typeof(WallPaper));
                    try
                    {
                        wallPaper = (WallPaper)dcjs.ReadObject(dataStream);
                        wallPaper.UnescapeString();
                    }
                    catch (SerializationException)
                    {
                        wallPaper = null;
                    }
                }
            }
            catch (Exception)
            {
                wallPaper = null;
            }
            return wallPaper;
        }
        /// <summary>
        /// Rebuilt whenever it is null or empty, so a cleared collection is replaced by a new one
        /// holding the three built-ins.
        /// </summary>
        public ObservableCollection<WallPaper> SystemWallPapers
        {
            get
            {
                if (_systemWallPapers == null || _systemWallPapers.Count == 0)
                {
                    _systemWallPapers = new ObservableCollection<WallPaper>()
                    {
                        _defaultWallPaper,
                        _blueWallPaper,
                        _greenWallPaper,
                    };
                }
                return this._systemWallPapers;
            }
        }
        public WallPaper CurrentWallPaper
        {
            get
            {
                // A saved theme whose Name matches a built-in is swapped for that instance, so the
                // value is the same object found in SystemWallPapers; an unmatched theme is kept
                // as read, and a missing or unreadable one falls back to the default.
                if (this._currentWallPaper == null)
                {
                    var x = GetCurrentWallPaper();
                    if (x != null)
                    {
                        var name = x.Name;
                        if (name == _defaultWallPaper.Name)
                        {
                            this._currentWallPaper = _defaultWallPaper;
                        }
                        else if (name == _greenWallPaper.Name)
                        {
                            this._currentWallPaper = _greenWallPaper;
                        }
                        else if (name == _blueWallPaper.Name)
                        {
                            this._currentWallPaper = _blueWallPaper;
                        }
                        else
                        {
                            this._currentWallPaper = x;
                        }
                    }
                    else
                    {
                        this._currentWallPaper = _defaultWallPaper;
                    }
                }
                return this._currentWallPaper;
            }
            // Assigning null saves nothing and leaves the field empty, so the next get reloads the
            // saved theme.
            set
            {
                this._currentWallPaper = value;
                NotifyPropertyChanged("CurrentWallPaper");
                SaveCurrentWallPaperAsync();
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// BeginInvoke queues the call, so handlers run later on the UI thread rather than inside
        /// the setter; the handler list is captured before queuing.
        /// </summary>
        protected void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        handler(this, new PropertyChangedEventArgs(propertyName));
                    });
            }
        }
    }
}
