/*
 * Drives the folder picker used to move videos. Open fills the ListPicker with the nicknames of
 * folders whose videos can be edited and preselects the videos' current folder. The indexer turns
 * a picker position back into a folder. Both use the same filtered list cached in _folderList, so
 * positions line up as long as that list is not reloaded between them.
 */
using Microsoft.Phone.Controls;
using Elravex.Model;
using Elravex.Model.Data;
using Elravex.LanreLin.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Elravex.LanreLin
{
    class VideoMoveingClass
    {
        private readonly AppBasePage _page;
        private readonly ListPicker _picker;
        private List<VideoFolder> _folderList;

        public VideoMoveingClass(AppBasePage page, ListPicker picker)
        {
            _page = page;
            _picker = picker;
        }

        public void Open(List<VideoFile> videoList, VideoFolder folder)
        {
            var nameList = new List<string>();
            // Stays 0, the first folder, when the current folder is not among the editable ones.
            int currentindex = 0;
            //获取视频列表
            _folderList = DataManager.GetVideoFolderListForReadOnly().Where(a => a.CanEditVideos()).ToList();
            for (int i = 0; i < _folderList.Count; i++)
            {
                var ficon = _folderList[i];
                nameList.Add(ficon.NickName);
                if (ficon.Path == folder.Path)
                {
                    currentindex = i;
                }
            }
            try
            {
                // The page's handler is detached while items are cleared, added and preselected,
                // and reattached only after the picker opens, so selection changes made during
                // this setup don't reach the page.
                _picker.SelectionChanged -= _page.VideoMoveingListPicker_Click;
            }
            catch { }
            _picker.Items.Clear();
            for (int i = 0; i < nameList.Count; i++)
            {
                Border border = new Border { Margin = new Thickness(-12) };
                TextBlock text = new TextBlock
                {
                    Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)),
                    Text = nameList[i],
                    Width = Application.Current.Host.Content.ActualWidth,
                    FontSize = 44,
                    Margin = new Thickness(24),
                    Tag = i
                };
                border.Child = text;
                _picker.Items.Add(border);
            }

            // Nothing is shown if no folder is editable, since index 0 then does not exist.
            if (_picker.Items.Count == 0)
            {
                return;
            }
            TextBlock label = ((_picker.Items[currentindex] as Border).Child as TextBlock);
            SetItemText(label);
            _picker.SelectedIndex = currentindex;
            _picker.Open();
            _picker.SelectionChanged += _page.VideoMoveingListPicker_Click;
        }

        public void SetItemText(TextBlock block)
        {
            // Labels containing '(' are reset to the normal foreground before the chosen label is
            // given the accent colour.
            foreach (var border in _picker.Items)
            {
                var text = (border as Border).Child as TextBlock;
                if (text != null && text.Text.Contains('('))
                {
                    text.Foreground = Application.Current.Resources["ElravexForegroundBrush"] as SolidColorBrush;
                }
            }
            block.Foreground = Application.Current.Resources["ElravexAccentBrush"] as SolidColorBrush;
        }

        public VideoFolder this[int index]
        {
            get
            {
                if (_folderList == null)
                {
                    // Loads the filtered list if Open has not run yet, using the same filter that
                    // Open uses.
                    _folderList = DataManager.GetVideoFolderListForReadOnly().Where(a => a.CanEditVideos()).ToList();
                }
                // Out-of-range indexes, including negative ones, return null instead of throwing.
                if (index >= 0 && index < _folderList.Count)
                    return _folderList[index];
                else
                    return null;
            }
        }

    }
}
