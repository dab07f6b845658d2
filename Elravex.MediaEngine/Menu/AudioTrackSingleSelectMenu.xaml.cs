/*
 * Builds a radio button list from the tracks of the AudioTrackInfo data context each time the menu
 * loads, and checks the current track. When the user picks a track, its index is written back,
 * Menu_ChangeAudioTrack is reported to the menu host and all menus are closed. Checked handlers
 * are attached only after the initial check is set and are removed on unload, so the initial
 * selection never counts as a change and repeated loads do not stack handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Elravex.MediaEngine.Primitives;
using Elravex.Utils.Extensions;
using Microsoft.Phone.Info;
using Elravex.Utils;
using Microsoft.Phone.Controls;
using Elravex.Utils.Statistic;


namespace Elravex.MediaEngine.Menu
{
    public partial class AudioTrackSelectMenu : PlayerMenu
    {
        public AudioTrackSelectMenu()
        {
            InitializeComponent();

            Loaded += AudioTrackSelectMenu_Loaded;
            Unloaded += AudioTrackSelectMenu_Unloaded;
        }

        void AudioTrackSelectMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            foreach (var item in ContentPanel.Children)
            {
                var radio = item as RadioButton;
                if (radio != null)
                {
                    radio.Checked -= radio_Checked;
                }
            }
        }

        void AudioTrackSelectMenu_Loaded(object sender, RoutedEventArgs e)
        {
            ContentPanel.Children.Clear();
            var audioTrackInfo = this.DataContext as AudioTrackInfo;
            // With no info or no tracks, a single checked default entry is shown; it carries no
            // Tag, so radio_Checked never changes the track for it.
            if (audioTrackInfo == null || audioTrackInfo.TrackList.Count == 0)
            {
                var defaultButton = new RadioButton
                {
                    GroupName = "track",
                    Content = Utility.GetResourcesString("DefaultName")
                };

                defaultButton.Style = Resources["AudioTrackButtonStyle"] as System.Windows.Style;
                defaultButton.IsChecked = true;

                ContentPanel.Children.Add(defaultButton);
            }
            else
            {
                // A current index of 0 is treated as 1, so with CurrentTrackIndex 0 the track
                // whose Index is 1 is checked; any other value is matched as is.
                int curIndex = audioTrackInfo.CurrentTrackIndex == 0 ? 1 : audioTrackInfo.CurrentTrackIndex;
                foreach (var track in audioTrackInfo.TrackList)
                {
                    var defaultButton = new RadioButton
                    {
                        GroupName = "track",
                        Content = track.Language,
                        Tag = track
                    };

                    defaultButton.Style = Resources["AudioTrackButtonStyle"] as System.Windows.Style;

                    if (track.Index == curIndex)
                        defaultButton.IsChecked = true;

                    ContentPanel.Children.Add(defaultButton);
                }
            }

            foreach (var item in ContentPanel.Children)
            {
                var radio = item as RadioButton;
                if (radio != null)
                {
                    radio.Checked += radio_Checked;
                }
            }
        }

        private void radio_Checked(object sender, RoutedEventArgs e)
        {
            var audioTrackInfo = this.DataContext as AudioTrackInfo;
            if (audioTrackInfo != null)
            {
                var radioButton = sender as RadioButton;
                var track = radioButton.Tag as SoundTrack;
                if (track != null)
                { 
                    audioTrackInfo.CurrentTrackIndex = track.Index;

                    this.OnMenuAction(sender, PlayerButtonType.Menu_ChangeAudioTrack);
                }
            }

            // Runs whether or not a track was changed, so every check closes the whole menu
            // system.
            if (MenuService != null)
            {
                MenuService.CloseAllMenu();
            }
        }
    }
}
