using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using Elravex.MediaEngine.Primitives;
using Elravex.Utils;

namespace Elravex.MediaEngine.Menu
{
    /// <summary>
    /// Opens the player's menus over the page, one above the other, and tells the host when the
    /// first opens, when the top one closes and when all are closed. The back key closes the top
    /// menu (or the sub-menu shown inside it) first.
    /// </summary>
    public class PlayerMenuService
    {
        private readonly Stack<PlayerMenu> _menus = new Stack<PlayerMenu>();
        private readonly Popup _popup = new Popup();

        public PlayerMenuService(IMenuHost host)
        {
            MenuHost = host;
        }

        public IMenuHost MenuHost { get; private set; }

        public event EventHandler<PlayerMenuActionEventArgs> MenuOpened;

        public event EventHandler<PlayerMenuActionEventArgs> TopMenuClosed;

        public event EventHandler<PlayerMenuActionEventArgs> FirstMenuOpened;

        public event EventHandler<PlayerMenuActionEventArgs> MenuClosed;

        public bool IsMenuOpened
        {
            get { return _menus.Count > 0; }
        }

        public void OpenMenuByIdentify(MenuIdentify id)
        {
            var menu = Singleton<MenuFactory>.Instance.GetMenuByType(id);
            if (menu == null)
            {
                return;
            }

            menu.MenuId = id;
            menu.Owner = null;
            menu.WeakMenuService = new WeakReference<PlayerMenuService>(this);
            menu.DataContext = MenuHost.GetMenuDataContextById(id);
            _menus.Push(menu);
            _popup.Child = menu;
            _popup.IsOpen = true;

            var args = new PlayerMenuActionEventArgs { Menu = menu, ButtonType = PlayerButtonType.Button_Unknown };
            if (_menus.Count == 1 && FirstMenuOpened != null)
            {
                FirstMenuOpened(this, args);
            }
            OnMenuOpened(args);
        }

        public void OnMenuOpened(PlayerMenuActionEventArgs args)
        {
            if (MenuOpened != null)
            {
                MenuOpened(this, args);
            }
        }

        public void OnTopMenuClosed(PlayerMenuActionEventArgs args)
        {
            if (TopMenuClosed != null)
            {
                TopMenuClosed(this, args);
            }
        }

        /// <summary>
        /// Closes the top menu with the sub-menus open in it, showing the menu below it; closing
        /// the last closes them all.
        /// </summary>
        public void CloseTopMenu()
        {
            if (_menus.Count == 0)
            {
                return;
            }

            var menu = _menus.Peek();
            while (menu.HasSubMenu)
            {
                menu.CloseTopSubMenu();
            }
            _menus.Pop();
            OnTopMenuClosed(new PlayerMenuActionEventArgs { Menu = menu, ButtonType = PlayerButtonType.Button_Unknown });
            if (_menus.Count > 0)
            {
                _popup.Child = _menus.Peek();
                return;
            }

            _popup.IsOpen = false;
            _popup.Child = null;
            if (MenuClosed != null)
            {
                MenuClosed(this, new PlayerMenuActionEventArgs { Menu = menu, ButtonType = PlayerButtonType.Button_Unknown });
            }
        }

        public void CloseAllMenu(PlayerMenuActionEventArgs args = null)
        {
            while (_menus.Count > 0)
            {
                CloseTopMenu();
            }
        }

        /// <summary>
        /// With a menu open, the key closes the sub-menu shown in it, or else the menu itself, and
        /// goes no further.
        /// </summary>
        public void OnBackKeyPress(CancelEventArgs e)
        {
            if (_menus.Count == 0)
            {
                return;
            }

            var menu = _menus.Peek();
            if (menu.HasSubMenu)
            {
                menu.CloseTopSubMenu();
            }
            else
            {
                CloseTopMenu();
            }
            e.Cancel = true;
        }
    }
}
