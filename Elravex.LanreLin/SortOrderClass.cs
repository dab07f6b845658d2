/*
 * Manages the sort-order picker for videos. It fills a ListPicker with the sort options, marks the
 * current one, and reads and writes the chosen sort type and direction in app settings. Each
 * option's position in ChooseList is treated as the numeric SortOrderType value, so the two must
 * stay in the same order. Taps on an option go to the owning page's handler.
 */
using Microsoft.Phone.Controls;
using Elravex.Model;
using Elravex.LanreLin.Resources;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Elravex.LanreLin
{
    class SortOrderClass
    {
        private AppBasePage _page;
        public readonly List<string> ChooseList = new List<string>()
        {
            AppResources.FileSizeName,
            AppResources.FileNameName,
            AppResources.FileTimeLongName,
            AppResources.FileCreatedTimeName,
            AppResources.FileLastPlayTimeName
        };
        public SortOrderClass(AppBasePage page)
        {
            _page = page;
        }

        protected static SortOrderType VideoSortOrderType
        {
            get
            {
                // Defaults to sorting by name when nothing has been saved.
                return AppSetting.Instance.getConfig<SortOrderType>("SortOrderType", SortOrderType.NAME);
            }
        }

        protected static bool VideoSortOrderDirection
        {
            get
            {
                // Defaults to true; wherever direction is shown, true picks the SortUpName text
                // and false picks SortDownName.
                return AppSetting.Instance.getConfig<bool>("SortOrderDirection", true);
            }
        }

        public int ChooseIndex
        {
            get
            {
                return (int)VideoSortOrderType;
            }
        }

        public void Save(SortOrderType sortOrderType, bool dir)
        {
            AppSetting.Instance.setConfig("SortOrderType", sortOrderType);
            AppSetting.Instance.setConfig("SortOrderDirection", dir);
        }

        public void Save(int index, bool dir)
        {
            // Turns a picker position back into the enum, relying on ChooseList order matching the
            // SortOrderType values.
            Save((SortOrderType)index, dir);
        }

        public void Open(ListPicker picker)
        {
            // Items are rebuilt on every open, one bordered text per option, with the option's
            // index stored in Tag.
            picker.Items.Clear();
            for (int i = 0; i < ChooseList.Count; i++)
            {
                Border border = new Border { Margin = new Thickness(-12) };
                TextBlock text = new TextBlock
                {
                    Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)),
                    Text = ChooseList[i],
                    Width = Application.Current.Host.Content.ActualWidth,
                    FontSize = 44,
                    Margin = new Thickness(24),
                    Tag = i
                };
                border.Child = text;
                border.Tap += _page.SortOrderListPicker_Click;
                picker.Items.Add(border);
            }
			// The current option is highlighted and gets the direction suffix, and the saved
			// direction is kept in picker.Tag.
			TextBlock label = ((picker.Items[ChooseIndex] as Border).Child as TextBlock);
            SetItemText(label);
            picker.Tag = VideoSortOrderDirection;
            picker.SelectedIndex = ChooseIndex;
			picker.Open();
        }

        public void Clear(ListPicker picker)
        {
            foreach (var border in picker.Items)
            {
                var text = (border as Border).Child as TextBlock;
                // Labels containing '(' are cut back to before their last space, which removes a
                // suffix that SetItemText appended after a space.
                if (text != null && text.Text.Contains('('))
                {
                    var str = text.Text.Substring(0, text.Text.LastIndexOf(' '));
                    text.Text = str;
                }
            }
        }

        public void SetItemText(TextBlock block)
        {
            block.Foreground = Application.Current.Resources["ElravexAccentBrush"] as SolidColorBrush;
            block.Text += " " + (VideoSortOrderDirection ? AppResources.SortUpName : AppResources.SortDownName);
        }

        public string GetMessage()
        {
            // The option name and the direction text are joined with no space before going into
            // the SortOrderMsg format.
            return string.Format(AppResources.SortOrderMsg, ChooseList[(int)VideoSortOrderType] + (VideoSortOrderDirection ? AppResources.SortUpName : AppResources.SortDownName));
        }
    }
}
