/*
 * Drives a page for browsing a shared device's content tree. Setting CurrentContent fills a flat
 * list and a grouped list with that content's cached children, subscribes to its change events and
 * starts a fetch when it has no children. Visited contents are kept in a list that serves as the
 * back stack for BackToParentContent, and Path turns the current path into a shortened label.
 * Later additions and removals are applied on the UI dispatcher, and CreatePlayList builds a
 * playlist from the files currently listed. RootDeviceContent is static and must be set before
 * construction, because the constructor starts from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Phone.Controls;
using Elravex.MediaEngine.Interface;
using Elravex.Model;
using Elravex.Share;
using Elravex.Utils;
using Elravex.LanreLin.Resources;
using Elravex.Share.Upnp;

namespace Elravex.LanreLin.ViewModels
{

    public class NetShareDetailViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Visited contents in visit order, used as the back stack. A content already in it is not
        /// appended again.
        /// </summary>
        private List<DeviceContent> _contentStack;
        private ObservableCollection<DeviceContent> _allChild;
        /// <summary>
        /// Mirrors AllChild grouped by culture. Every add, remove and clear is applied to both
        /// collections by hand so they stay in step.
        /// </summary>
        private GroupList<DeviceContent> _allChildGroup;
        private DeviceContent _currentContent;

        public static DeviceContent RootDeviceContent { get; set; }
        public bool IsDataLoaded { get; private set; }
        public NetShareDetailViewModel()
        {

            AllChild = new ObservableCollection<DeviceContent>();
            AllChildGroup = new GroupList<DeviceContent>(Thread.CurrentThread.CurrentUICulture,AllChild, true);
            IsDataLoaded = false;
            _contentStack = new List<DeviceContent>();
            // This has to run after _contentStack is created, because the setter appends to it. A
            // null root makes the setter return early, leaving the stack empty and
            // CanBackToParentContent false.
            CurrentContent = RootDeviceContent;
        }

        public ObservableCollection<DeviceContent> AllChild
        {
            get { return _allChild; }
            private set { _allChild = value; NotifyPropertyChanged("AllChild"); }
        }

        public GroupList<DeviceContent> AllChildGroup
        {
            get { return _allChildGroup; }
            private set { _allChildGroup = value; NotifyPropertyChanged("AllChildGroup"); }
        }

        public DeviceContent CurrentContent
        {
            get
            {
                return _currentContent;
            }
            // The previous content is unhooked before switching so that its late Add or Remove
            // events cannot land in the new listing.
            set
            {
                //
                // If Content Already Get,Unregister Event
                // If Set New Content,Initialize Filter And Datasource
                //
                if (_currentContent != null)
                    _currentContent.DeviceContentChanged -= _currentContent_DeviceContentChanged;

                _currentContent = value;

                // Setting null only unhooks the old content: the lists keep the previous children
                // and no notifications are raised.
                if (_currentContent == null)
                    return;
                else
                {
                    // Going back sets a content that is already in the stack, so it is not pushed
                    // a second time. BackToParentContent has already removed the top entry.
                    if (!_contentStack.Contains(_currentContent))
                        _contentStack.Add(_currentContent);
                }

                // Both collections are rebuilt from the children already cached on the content.
                // Children that arrive later come only through the change handler.
                AllChild.Clear();
                AllChildGroup.ClearGroupItems();
                foreach (DeviceContent item in _currentContent.Child)
                {
                    AllChild.Add(item);
                    AllChildGroup.Add(item);
                }

                // The handler is subscribed before the fetch below, so the children that the fetch
                // reports reach the lists.
                _currentContent.DeviceContentChanged += _currentContent_DeviceContentChanged;

                //
                // Current Child Is Empty,Fetch Child Via API Service
                //
                if(_currentContent.Child.Count==0)
                    _currentContent.FetchChild();

                // Title, Path and IsParentVisibility are computed from the current content or the
                // stack, so they are announced again together.
                NotifyPropertyChanged("CurrentContent");
                NotifyPropertyChanged("Title");
                NotifyPropertyChanged("Path");
                NotifyPropertyChanged("IsParentVisibility");
                NotifyPropertyChanged("AllChild");
                NotifyPropertyChanged("AllChildGroup");
            }
        }

        public string Title
        {
            get
            {
                if (RootDeviceContent != null)
                    return RootDeviceContent.Title;
                else
                    return string.Empty;
            }
        }

        public string Path
        {
            get
            {
                if (CurrentContent == null)
                    return string.Empty;

                // The limit is in GetLength units, where characters above 255 weigh 1.5.
                const int threshold = 25;

                //
                // Get String After Cut Down
                //
                string pathRaw = CurrentContent.Path;
                string[] pathArray = pathRaw.Split('\\', '/');
                string cut = "";

                if (pathArray != null && pathArray.Length > 0)
                {
                    // Segments are joined from the last one backwards until adding one more would
                    // pass the limit. For "/Videos/Concerts/Summer Festival/Day One", "Summer
                    // Festival/Day One" weighs 23 and is kept, while adding "Concerts" would make
                    // 32, so the loop stops there.
                    for (int i = pathArray.Length - 1; i >= 0; i--)
                    {
                        if (pathArray[i].Length > 0)
                        {
                            // The last non-empty segment is always kept whole, even if it alone is
                            // longer than the limit.
                            if (cut.Length == 0)
                                cut = pathArray[i];
                            else
                            {
                                string newCut = pathArray[i] + "/" + cut;
                                if (GetLength(newCut) > threshold)
                                    break;
                                else
                                    cut = newCut;
                            }
                        }
                    }
                }

                cut = "/" + cut;

                //
                // If Old String's Length More Than New String, Add ... Before New String
                //
                int oldStrLength = pathRaw.Trim('/').Length;
                // Both sides are plain character counts with the outer slashes trimmed. In the
                // example the raw path has 39 characters against 23 kept, so the result is
                // ".../Summer Festival/Day One".
                if (oldStrLength > cut.Trim('/').Length)
                    cut = "..." + cut;

                // The shortened path is prefixed with the localized current-folder label.
                return AppResources.CurrentFolder + cut;
            }
        }

        public Visibility IsParentVisibility
        {
            get { return CanBackToParentContent ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// 获取原始字符串长度 
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        double GetLength(string s)
        {
            if (string.IsNullOrEmpty(s))
                return 0;

            char[] cs = s.ToCharArray();
            double i = 0;

            foreach (char item in cs)
            {
                // Characters above 255 count as 1.5 so that wide text is cut sooner. For example,
                // "ab中" weighs 1 + 1 + 1.5 = 3.5.
                if (item > 255)
                    i = i + 1.5;
                else
                    i = i + 1;
            }
            return i;
        } 

        public void BackToParentContent()
        {
            if (CanBackToParentContent)
            {
                // The current entry is popped, and the new top is set again. It is already in the
                // stack, so the setter does not push it, and it relists the children cached on
                // that content.
                _contentStack.RemoveAt(_contentStack.Count-1);
                CurrentContent = _contentStack.Last();
            }
               
        }

        public bool CanBackToParentContent
        {
            // Going back needs at least two entries: the current content and a parent.
            get { return _contentStack.Count > 1; }
        }

        void _currentContent_DeviceContentChanged(object sender, DeviceContentChangedArgs e)
        {
            // Events can be raised from a worker thread (LoadData runs FetchChild on one), but the
            // bound collections may only change on the UI thread. Operations other than Add and
            // Remove are ignored.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (e.Operation == DeviceContentOperation.Add)
                    {
                        AllChild.Add(e.Item);
                        AllChildGroup.Add(e.Item);
                    }
                    else if (e.Operation == DeviceContentOperation.Remove)
                    {
                        AllChild.Remove(e.Item);
                        AllChildGroup.Remove(e.Item);
                    }
                });
        }

        public async Task LoadData(UpnpDeviceContent content)
        {
            //
            // Dispatchn's DataContext: the setter lists the children, and fetches them when there
            // are none yet
            //          
            bool fetched = content.Child.Count == 0;
            // When the content has no children, the setter starts the fetch itself. Otherwise the
            // setter lists the cached children, and a new fetch runs on a thread-pool thread
            // below, with its results arriving through the handler.
            CurrentContent = content;

            //
            // Load Content, unless the setter just did
            // 
            if (!fetched)
                await Task.Run(() => content.FetchChild());
        }

        public void RefreshContent()
        {
            if (CurrentContent == null)
                return;

            // The lists are emptied before Refresh is called. Nothing here refills them, so rows
            // come back only through Add events that reach the handler.
            AllChild.Clear();
            AllChildGroup.ClearGroupItems();            
            CurrentContent.Refresh();
        }

        public Elravex.MediaEngine.PlayList CreatePlayList(DeviceContent startContent)
        {
            // A null start item returns a null playlist.
            if (startContent == null) return null;

            var isMusic = startContent.IsMusic;

            // The current listing is copied, so changes made by the handler during the loop do not
            // disturb the enumeration.
            List<DeviceContent> lis = _allChild.ToList();

            List<IMediaSource> medias = new List<IMediaSource>();
            IMediaSource theMediaSource = null;
            var formatDictionary = DataBaseHelper.InstanceMainDb.GetDefaultFormat();
            var subtitleFiles = new List<string>();

            foreach (var item in lis)
            {
                // Only files with a resource URL are used, and only those of the same kind (music
                // or not music) as the start item.
                if (item.ContentType != DeviceContentType.File || string.IsNullOrEmpty(item.ResourceURL)) continue;
                if (item.IsMusic != isMusic) continue;                   

                // The extension is taken from the unescaped URL and looked up among the default
                // format keys.
                var uri = Uri.UnescapeDataString(item.ResourceURL);
                var ext = Utility.GetExtension(uri);

                if (string.IsNullOrEmpty(ext)) continue;

                if (formatDictionary.ContainsKey(ext))
                {
                    var mediaSource = item.CreateMediaSource();
                    if (mediaSource != null)
                    {                       
                        medias.Add(mediaSource);
                        // The start item's source is kept so that the playlist begins at that
                        // item.
                        if (startContent == item)
                            theMediaSource = mediaSource;
                    }
                }
                else if (Const.SUBTITLE_EXTS.Contains(ext))
                {                
                    // Subtitle files in the same listing are passed to the playlist by their
                    // unescaped URIs.
                    subtitleFiles.Add(uri);                      
                }
            }

            // If the start item was skipped, for example because its extension is not a default
            // format, its own source is created here and is not added to medias.
            theMediaSource = theMediaSource ?? startContent.CreateMediaSource();
            return new MediaEngine.PlayList(medias, theMediaSource) { SubTitles = subtitleFiles };
        }   
        
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
