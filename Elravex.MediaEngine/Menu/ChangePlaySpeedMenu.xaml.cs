/*
 * Lets the user pick a playback rate from radio buttons whose Tag holds the numeric rate, using
 * the IMediaPlayerEngine in the data context. On load, the button matching the engine's current
 * rate is checked before Checked handlers are attached, so that initial check changes nothing. A
 * choice is applied directly; for the ILostInTranslationCodec decoder it is applied only after the
 * user agrees to switch to FfmpegDotNetCodec, and the background audio engine gets a not-supported
 * message instead.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Microsoft.Phone.Controls;
using Elravex.Utils;
using SysControl = System.Windows.Controls;


namespace Elravex.MediaEngine.Menu
{
    /// <summary>
    /// Formats the bound string with the converter parameter as its only argument, the same way the
    /// sleep timer converter does.
    /// </summary>
    public class PlayBackRateContentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var content = value as string;
            var time = parameter as string;

            return string.Format(content, time);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    public partial class PlaybackRateSelectMenu : PlayerMenu
    {
        public PlaybackRateSelectMenu()
        {
            InitializeComponent();

            Loaded += PlaybackRateSelectMenu_Loaded;
            Unloaded += PlaybackRateSelectMenu_Unloaded;
        }

        void PlaybackRateSelectMenu_Unloaded(object sender, RoutedEventArgs e)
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

        void PlaybackRateSelectMenu_Loaded(object sender, RoutedEventArgs e)
        {
            var engine = this.DataContext as IMediaPlayerEngine;
            if (engine == null)
            {
                // Without an engine no handler is attached, so choosing a rate in this state does
                // nothing.
                return;
            }
            double currentRate = engine.GetPlaybackRate();

            try
            {
                // Matches by exact double equality, so a Tag of "1.5" matches only a rate of
                // exactly 1.5. More than one match makes SingleOrDefault throw, and a Tag that
                // does not convert makes Convert throw; in both cases the catch leaves no button
                // checked.
                var currentButton =
                ContentPanel.Children.OfType<RadioButton>().SingleOrDefault(
                    b => Convert.ToDouble(b.Tag) == currentRate);
                if (currentButton != null)
                {
                    currentButton.IsChecked = true;
                }
            }
            catch
            {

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
            var engine = this.DataContext as IMediaPlayerEngine;
            if (engine == null || engine.CurrentMediaSource == null)
            {
                return;
            }

            if (engine.CurrentMediaSource.Decoder == DecoderType.ILostInTranslationCodec)
            {
                var customMessageBox =
                    new CustomMessageBox()
                        {
                            Caption = Utility.GetResourcesString("SWDecoderNotSupportedName"),
                            Message = Utility.GetResourcesString("SWDecoderNotSupportedSwitchMsgName"),
                            RightButtonContent = Utility.GetResourcesString("SWDecoderNotSupportedSwitchYesName"),
                            LeftButtonContent = Utility.GetResourcesString("SWDecoderNotSupportedSwitchNoName"),
                            IsFullScreen = false
                        };
                // Inside this lambda, sender is the radio button from the outer handler, not the
                // message box, which arrives as s.
                customMessageBox.Dismissing += (s, eventArg) =>
                    {
                        var result = eventArg.Result;
                        if (result == CustomMessageBoxResult.RightButton)
                        {
                            // Here the rate is stored on MediaPlayerLoader instead of being set on
                            // the engine, and the decoder is switched before Menu_PlayCurrent is
                            // reported to the host.
                            MediaPlayerLoader.CurrentPlaybackRate =
                                (float)Convert.ToDouble((sender as RadioButton).Tag);
                            engine.CurrentMediaSource.Decoder = DecoderType.FfmpegDotNetCodec;
                            OnMenuAction(sender, PlayerButtonType.Menu_PlayCurrent);
                        }

                        // Runs for either answer, so declining also closes the menus, with no rate
                        // applied.
                        if (MenuService != null)
                        {
                            MenuService.CloseAllMenu();
                        }
                    };

                customMessageBox.Show();
            }    
            else if (engine is BGAudioEngine)
            {
                // Only an acknowledgement button is shown, and the menus stay open with the chosen
                // button left checked.
                var customMessageBox =
                    new CustomMessageBox()
                {
                    Caption = Utility.GetResourcesString("MusicNotSupportedName"),
                    Message = null,
                    RightButtonContent = Utility.GetResourcesString("YesName"),
                    LeftButtonContent = null,
                    IsFullScreen = false
                };
                customMessageBox.Show();
            }
            else
            {
                try
                {
                    double rate = Convert.ToDouble((sender as RadioButton).Tag);
                    engine.SetPlaybackRate((float) rate);

                    // Reached only when the Tag converts and SetPlaybackRate returns; any
                    // exception is swallowed and the menu stays open.
                    if (MenuService != null)
                    {
                        MenuService.CloseAllMenu();
                    }
                }
                catch 
                {

                }
            }
        }
    }
}
