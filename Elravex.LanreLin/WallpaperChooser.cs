/*
 * Lets the user pick the app wallpaper from the built-in list or from a photo, storing the choice
 * on the shared wallpaper view model. A built-in pick comes straight from the selector. Tapping
 * the custom image opens the photo chooser page, whose PhotoChosen event is hooked as this page is
 * left. The returned photo is copied into the Theme folder and becomes a custom wallpaper.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Elravex.LanreLin.Resources;
using Elravex.LanreLin.ViewModels;
using Elravex.Model;
using Elravex.Utils;
using System.IO;

namespace Elravex.LanreLin
{
	public partial class WallpaperChooser : AppBasePage
	{
		private readonly WallPaperChooserViewModel _chooserViewModel;
		private bool _chooserShowing;

		public WallpaperChooser()
		{
			InitializeComponent();
			_chooserViewModel = Application.Current.Resources["WallPaperChooser"] as WallPaperChooserViewModel;
			DataContext = _chooserViewModel;
			Loaded += (param, param1) =>
				{
					// Shows the current wallpaper as selected each time the page loads.
					SystemThemeSelector.SelectedItem = _chooserViewModel.CurrentWallPaper;
				};
		}

		private void ImageCustom_OnTap(object sender, RoutedEventArgs routedEventArgs)
		{
			if (_chooserShowing) return;

			NavigationService.Navigate(new Uri("/PhotoChooserPage.xaml", UriKind.Relative));
		}

		private void PhotoChooserPage_PhotoChosen(Stream fileStream, String fileName)
		{
			// An empty stream is rejected before any old theme file is deleted.
			if (fileStream.Length == 0)
			{
				ShowToast(AppResources.PictureIsNotValidMsg);
				return;
			}
			SystemThemeSelector.SelectedItem = null;

			// The Theme folder is recreated, so only the newest custom photo is kept.
			var theme = Path.Combine(Singleton<FileManager>.Instance.ShellContentFolder, "Theme");
			if (FileManager.isFolderExists(theme))
			{
				FileManager.deleteFolder(theme);
			}
			FileManager.createFolder(theme);
			var name = "wall_" + DateTime.Now.Ticks;
			var s = Path.Combine(theme, name);
			using (var targetStream = new FileStream(s, FileMode.Create))
			{
				byte[] data;
				while (true)
				{
					// Copies in 1024-byte chunks until Read returns zero.
					data = new byte[1024];
					var actual = fileStream.Read(data, 0, data.Length);
					if (actual <= 0) break;
					targetStream.Write(data, 0, actual);
				}
				targetStream.Close();
			}
			if (File.Exists(s))
			{
				// One saved file serves as the panorama, example and sub-page image.
				_chooserViewModel.CurrentWallPaper = new WallPaper() { Name = "custom", PanoramaImage = s, ExampleImage = s, SubPageImage = s };
			}
			else
			{
				ShowToast(AppResources.FailedToSetTheme);
			}
		}

		protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedFrom(e);
			PhotoChooserPage photoChooserPage = PhotoChooserPage.Instance;
			if (photoChooserPage != null)
			{
				photoChooserPage.PhotoChosen += PhotoChooserPage_PhotoChosen;
			}
		}

		private void SystemThemeSelector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Clearing the selection after a custom photo is saved leaves no item, so the custom
			// wallpaper stays.
			if (SystemThemeSelector.SelectedItems.Count > 0)
			{
				_chooserViewModel.CurrentWallPaper = SystemThemeSelector.SelectedItems[0] as WallPaper;
			}
		}
	}
}
