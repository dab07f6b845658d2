/*
 * Code-behind for a menu that lists a PlayList's items, lets the user pick one, cycles the play
 * style, and steps to the previous or next item. On load it binds the selector to the playlist
 * taken from DataContext, selects and scrolls to the current item, and then subscribes to selector
 * changes and to the playlist's CurrentItemChanged; on unload it removes both handlers. The
 * _isCurrentItemChanged flag stops a playlist-driven selection from being written back into
 * CurrentPos. Every user action is passed to the host through OnMenuAction with a
 * PlayerButtonType.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Elravex.MediaEngine.Controls;
using Elravex.MediaEngine.Primitives;

namespace Elravex.MediaEngine.Menu
{
	public partial class PlaylistMenu : PlayerMenu
	{
		/// <summary>
		/// Set just before the playlist changes the selector, so the SelectionChanged that follows
		/// is skipped once and the flag is cleared.
		/// </summary>
		private bool _isCurrentItemChanged = false;

		public PlaylistMenu()
		{
			InitializeComponent();

			this.Loaded += PlaylistMenu_Loaded;
			this.Unloaded += PlaylistMenu_Unloaded;
		}

		/// <summary>
		/// The selector handler is removed before ItemsSource is cleared, so clearing the list
		/// cannot reach the handler and write an index into CurrentPos.
		/// </summary>
		void PlaylistMenu_Unloaded(object sender, RoutedEventArgs e)
		{
			PlayListSelector.SelectionChanged -= PlayListSelector_SelectionChanged;
			PlayListSelector.ItemsSource = null;
			var plist = this.DataContext as PlayList;
			if (plist != null)
			{
				// A new delegate for the same method and instance compares equal to the one added
				// in Loaded, so this removal works.
				plist.CurrentItemChanged -= new RoutedEventHandler(plist_CurrentItemChanged);
			}
		}

		void PlayListSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var plist = this.DataContext as PlayList;
			if (plist != null)
			{
				// This change came from plist_CurrentItemChanged. The flag is used up here, and
				// the method returns so the playlist's own move is not echoed back.
				if (_isCurrentItemChanged)
				{
					_isCurrentItemChanged = false;
					return;
				}
				// Because plist.List is the ItemsSource, the selector's index matches the position
				// in the playlist.
				plist.CurrentPos = PlayListSelector.SelectedIndex;
			}
		}

		void PlaylistMenu_Loaded(object sender, RoutedEventArgs e)
		{
			// Reset on every load, because a flag left set from an earlier showing would swallow
			// the user's first pick.
			_isCurrentItemChanged = false;

			// In the designer, binding, subscriptions and the style button update are all skipped.
			if (DesignerProperties.GetIsInDesignMode(this))
			{
				return;
			}

			var plist = this.DataContext as PlayList;
			if (plist != null)
			{
				PlayListSelector.ItemsSource = plist.List;
				PlayListSelector.SelectedItem = plist.CurrentItem;
				// Layout is updated first so the items exist when ScrollIntoView looks for the
				// selected one.
				PlayListSelector.UpdateLayout();
				PlayListSelector.ScrollIntoView(PlayListSelector.SelectedItem);
				// Subscribed only after the initial SelectedItem assignment, so that assignment is
				// not sent to CurrentPos.
				PlayListSelector.SelectionChanged += PlayListSelector_SelectionChanged;

				plist.CurrentItemChanged += new RoutedEventHandler(plist_CurrentItemChanged);
			}

			// This runs even with no playlist; the method then returns early.
			UpdatePlayListStyleButton(StyleBtn);
		}

		/// <summary>
		/// When the playlist moves to a new item, the selector follows it, the host is asked to
		/// play it, and every menu is closed.
		/// </summary>
		void plist_CurrentItemChanged(object sender, RoutedEventArgs e)
		{
			var plist = this.DataContext as PlayList;
			if (plist != null)
			{
				_isCurrentItemChanged = true;
				PlayListSelector.SelectedItem = plist.CurrentItem;
				PlayListSelector.ScrollIntoView(PlayListSelector.SelectedItem);

				OnMenuAction(sender, PlayerButtonType.Menu_PlayCurrent);

				// With no MenuService attached, the menus stay open.
				if (MenuService != null)
				{
					MenuService.CloseAllMenu(null);
				}
			}
		}

		private void StyleBtn_Click(object sender, RoutedEventArgs e)
		{
			var plist = this.DataContext as PlayList;
			if (plist == null)
			{
				return;
			}

			// Each click moves the style one step: Single, Sequence, Cycle, Repeat, Shuffle, then
			// back to Single. Any other value stays unchanged but is still reported.
			if (plist.CurrentStyle == PlayListStyle.Single)
			{
				plist.CurrentStyle = PlayListStyle.Sequence;
			}
			else if (plist.CurrentStyle == PlayListStyle.Sequence)
			{
				plist.CurrentStyle = PlayListStyle.Cycle;
			}
			else if (plist.CurrentStyle == PlayListStyle.Cycle)
			{
				plist.CurrentStyle = PlayListStyle.Repeat;
			}
			else if (plist.CurrentStyle == PlayListStyle.Repeat)
			{
				plist.CurrentStyle = PlayListStyle.Shuffle;
			}
			else if (plist.CurrentStyle == PlayListStyle.Shuffle)
			{
				plist.CurrentStyle = PlayListStyle.Single;
			}

			OnMenuAction(sender, PlayerButtonType.Menu_ChangePlaySytle);

			UpdatePlayListStyleButton(sender);
		}

		/// <summary>
		/// Looks up normal and pressed path-data strings in application resources by the current
		/// style and sets them on the button. A sender that is not a PathButton is ignored, and an
		/// unmatched style leaves both strings null.
		/// </summary>
		void UpdatePlayListStyleButton(object sender)
		{
			var plist = this.DataContext as PlayList;
			if (plist == null)
			{
				return;
			}

			var pathButton = sender as PathButton;
			if (pathButton != null)
			{
				string dataString = null;
				string pressDataString = null;

				if (plist.CurrentStyle == PlayListStyle.Sequence)
				{
					dataString = Application.Current.Resources["ElravexPlaySequenceDataNormal"] as string;
					pressDataString = Application.Current.Resources["ElravexPlaySequenceDataPressed"] as string;
				}
				else if (plist.CurrentStyle == PlayListStyle.Cycle)
				{
					dataString = Application.Current.Resources["ElravexPlayCycleDataNormal"] as string;
					pressDataString = Application.Current.Resources["ElravexPlayCycleDataPressed"] as string;
				}
				else if (plist.CurrentStyle == PlayListStyle.Repeat)
				{
					dataString = Application.Current.Resources["ElravexPlayRepeatDataNormal"] as string;
					pressDataString = Application.Current.Resources["ElravexPlayRepeatDataPressed"] as string;
				}
				else if (plist.CurrentStyle == PlayListStyle.Shuffle)
				{
					dataString = Application.Current.Resources["ElravexShuffleDataNormal"] as string;
					pressDataString = Application.Current.Resources["ElravexShuffleDataPressed"] as string;
				}
				else if (plist.CurrentStyle == PlayListStyle.Single)
				{
					plist.CurrentStyle = PlayListStyle.Single;

					dataString = Application.Current.Resources["ElravexPlaySingleDataNormal"] as string;
					pressDataString = Application.Current.Resources["ElravexPlaySingleDataPressed"] as string;
				}

				pathButton.NormalData = dataString;
				pathButton.PressedData = pressDataString;
				// Both strings are set before UpdateBinding is called.
				pathButton.UpdateBinding();
			}
		}

		private void PreviewBtn_Click(object sender, RoutedEventArgs e)
		{
			var plist = this.DataContext as PlayList;
			if (plist != null)
			{
				// Detached before the host acts, so moving to the previous item does not run the
				// play-and-close handler. It stays detached until the next Loaded.
				plist.CurrentItemChanged -= new RoutedEventHandler(plist_CurrentItemChanged);
			}

			OnMenuAction(sender, PlayerButtonType.Button_Preview);
		}

		private void NextBtn_Click(object sender, RoutedEventArgs e)
		{
			var plist = this.DataContext as PlayList;
			if (plist != null)
			{
				// Same as PreviewBtn_Click: the handler is detached before Button_Next is
				// reported.
				plist.CurrentItemChanged -= new RoutedEventHandler(plist_CurrentItemChanged);
			}

			OnMenuAction(sender, PlayerButtonType.Button_Next);
		}
	}
}
