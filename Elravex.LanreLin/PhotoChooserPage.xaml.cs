/*
 * Shows the system photo chooser, with the camera option, as soon as the page loads, and hands the
 * chosen photo stream and file name to whoever subscribed to PhotoChosen. The static Instance
 * points at the live page from construction until navigation away, so other code can attach its
 * handler to PhotoChosen before the chooser completes. After the chooser finishes the page
 * navigates back.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace Elravex.LanreLin
{
    public partial class PhotoChooserPage : AppBasePage
    {
        public delegate void PhotoChosenEventHandler(Stream fileStream, string fileName);

        public event PhotoChosenEventHandler PhotoChosen;

        /// <summary>
        /// PixelWidth and PixelHeight make the chooser return the photo cropped to 1536 by 1280.
        /// </summary>
        private PhotoChooserTask _photoChooser = new PhotoChooserTask
        {
            PixelWidth = 1536,
            PixelHeight = 1280
        };
        
        private static PhotoChooserPage _instance;

        public static PhotoChooserPage Instance
        {
            get
            {
                return PhotoChooserPage._instance;
            }
        }

        public PhotoChooserPage()
        {
            InitializeComponent();
            PhotoChooserPage._instance = this;
            base.Loaded += delegate(object sender, RoutedEventArgs args)
            {
                this._photoChooser.Show();
            };
            base.Unloaded += delegate(object sender, RoutedEventArgs args)
            {
                this._photoChooser = null;
            };
            this._photoChooser.ShowCamera = true;
            
            this._photoChooser.Completed += new EventHandler<PhotoResult>(this.PhotoChooser_Completed);
        }

        private void PhotoChooser_Completed(object sender, PhotoResult e)
        {
            // A cancelled chooser, or one with no subscriber, passes nothing on.
            if (e.TaskResult == TaskResult.OK && this.PhotoChosen != null)
            {
                this.PhotoChosen(e.ChosenPhoto, e.OriginalFileName);
            }
            // GoBack is queued on the dispatcher so it runs after this handler returns; it happens
            // whether or not a photo was chosen.
            base.Dispatcher.BeginInvoke(delegate
            {
                if (base.NavigationService.CanGoBack)
                {
                    base.NavigationService.GoBack();
                }
            });
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            PhotoChooserPage._instance = null;
        }
    }
}
