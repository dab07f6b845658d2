using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Elravex.Model;
using Elravex.Model.Data;
using Elravex.Utils;

namespace Elravex.LanreLin
{
    /// <summary>
    /// Lists the folders of the phone's storage that the library does not show (the media root's
    /// directories and the camera roll); the one tapped joins the library.
    /// </summary>
    public partial class FolderPickerPage : AppBasePage
    {
        public FolderPickerPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            var shown = DataManager.GetVideoFolderListForReadOnly().Select(f => f.Path).ToList();
            var folders = Directory.GetDirectories(Singleton<FileManager>.Instance.MediaRoot).Select(path => new VideoFolder(path)).ToList();
            folders.Add(new VideoFolder("Camera"));
            FolderList.ItemsSource = folders.Where(f => !shown.Contains(f.Path)).ToList();
        }

        private void FolderItem_Tap(object sender, GestureEventArgs e)
        {
            var folder = ((FrameworkElement)sender).DataContext as VideoFolder;
            DataManager.AddFolder(new List<VideoFolder> { folder });
            NavigationService.GoBack();
        }
    }
}
