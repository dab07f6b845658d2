/*
 * Builds a subtitle chooser for the current item of the PlayList in DataContext and applies the
 * user's choice. Each Loaded rebuilds the radio buttons from scratch: external subtitles from
 * GetSubTitles take precedence, embedded tracks from InnerSub are listed only when there are none,
 * and the external list ends with a no-subtitle button. The _useInnerSub flag set while building
 * decides how radio_Checked reads a selection, which is then reported through OnMenuAction before
 * all menus close.
 */
namespace Elravex.MediaEngine.Menu
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Elravex.MediaEngine.Interface;
    using Elravex.MediaEngine.Primitives;
    using Elravex.Utils;

    public partial class SubTitleSelectMenu : PlayerMenu
    {
        /// <summary>
        /// 是否为内嵌的字幕，true 为内嵌字幕，false 为外挂字幕
        /// </summary>
        private bool _useInnerSub = false;

        public SubTitleSelectMenu()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(OnSubtitleChanged);
            this.Unloaded += new RoutedEventHandler(SubTitleSelectMenu_Unloaded);
        }

        void SubTitleSelectMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            foreach (var uiElement in ContentPanel.Children)
            {
                RadioButton button = uiElement as RadioButton;
                if (button != null)
                {
                    button.Checked -= radio_Checked;
                }
            }
        }

        /// <summary>
        /// Clearing the panel first discards buttons from a previous load; when subtitles are
        /// disabled or there is no current source, the panel stays empty and no handlers are
        /// attached.
        /// </summary>
        void OnSubtitleChanged(object sender, RoutedEventArgs e)
        {
            _useInnerSub = false;
            ContentPanel.Children.Clear();
            if (!AppSetting.Instance.IsEnableSubTitle)
            {
                return;
            }

            PlayList list = DataContext as PlayList;
            if (list == null)
            {
                return;
            }

            IMediaSource currentItem = list.CurrentItem;
            if (currentItem == null || currentItem.Source == null)
            {
                return;
            }

            List<string> subs = list.GetSubTitles(currentItem.Source.OriginalString);
            InnerSubInfo innerSub = currentItem.InnerSub;

            bool isCheckFlag = false;
            if (subs != null && subs.Count > 0)
            {
                foreach (var sub in subs)
                {
                    RadioButton radio = new RadioButton();
                    radio.GroupName = "sub";
                    radio.Content = sub;
                    RadioButton button = radio;
                    button.Style = Resources["SubTitleRadioButtonStyle"] as Style;
                    // External entries are matched against currentItem.Sub by exact string.
                    if (sub == currentItem.Sub)
                    {
                        button.IsChecked = true;
                        isCheckFlag = true;
                    }

                    ContentPanel.Children.Add(button);
                }
            }
            else if (innerSub != null && innerSub.SubList.Count > 0)
            {
                _useInnerSub = true;
                foreach (var track in innerSub.SubList)
                {
                    RadioButton radio = new RadioButton();
                    radio.GroupName = "sub";
                    radio.Content = track.Title;
                    radio.Tag = track;
                    RadioButton button = radio;
                    button.Style = Resources["SubTitleRadioButtonStyle"] as Style;
                    // Embedded entries carry their InnerSubTrack in Tag and are matched by Index
                    // against innerSub.CurrentIndex.
                    if (track.Index == innerSub.CurrentIndex)
                    {
                        button.IsChecked = true;
                        isCheckFlag = true;
                    }

                    ContentPanel.Children.Add(button);
                }
            }

            // The no-subtitle button is added last in external mode, including when no subtitles
            // were found, and is checked only when nothing else matched. With a.srt and b.srt and
            // Sub equal to b.srt, the panel holds a.srt, b.srt (checked) and the no-subtitle
            // button; with Sub empty, the last button is checked.
            if (!this._useInnerSub)
            {
                RadioButton radio = new RadioButton();
                radio.GroupName = "sub";
                radio.Content = Utility.GetResourcesString("WithoutSubtitle");
                var button = radio;
                button.Style = Resources["SubTitleRadioButtonStyle"] as Style;
                if (!isCheckFlag)
                {
                    button.IsChecked = true;
                }
                ContentPanel.Children.Add(button);
            }

            // Handlers are attached only after the initial IsChecked values are set, so building
            // the list does not count as a selection.
            foreach (var uiElement in ContentPanel.Children)
            {
                RadioButton button = uiElement as RadioButton;
                if (button != null)
                {
                    button.Checked += new RoutedEventHandler(radio_Checked);
                }
            }
        }

        void radio_Checked(object sender, RoutedEventArgs e)
        {
            PlayList list = DataContext as PlayList;

            if (list == null)
            {
                return;
            }

            IMediaSource currentItem = list.CurrentItem;
            RadioButton btn = sender as RadioButton;

            // In external mode the last child is the no-subtitle button, which maps to an empty
            // Sub; any other button's text becomes the Sub.
            if (!this._useInnerSub)
            {
                if (btn.IsChecked != null && btn.IsChecked.Value)
                {
                    if (btn == ContentPanel.Children.Last())
                    {
                        currentItem.Sub = "";
                    }
                    else
                    {
                        currentItem.Sub = btn.Content as string;
                    }
                }

                base.OnMenuAction(sender, Primitives.PlayerButtonType.Menu_ChangeSubTitle);
            }
            else
            {
                if (btn.IsChecked != null && btn.IsChecked.Value)
                {
                    // Embedded mode reports a change only when the button carries an
                    // InnerSubTrack.
                    InnerSubTrack track = btn.Tag as InnerSubTrack;
                    if (track != null)
                    {
                        currentItem.InnerSub.CurrentIndex = track.Index;
                        base.OnMenuAction(sender, Primitives.PlayerButtonType.Menu_ChangeInnerSubTitle);
                    }
                }
            }

            if (MenuService != null)
            {
                MenuService.CloseAllMenu(null);
            }
        }
    }
}
