/*
 * Base control for the cascading player menus. Each instance shows its current level in the
 * ContentControl named MenuContentRoot and keeps a stack of the elements shown there, with its
 * original content at the bottom and opened submenus above it. Button clicks and menu actions are
 * forwarded to the host reached through a weakly held PlayerMenuService, and each opened or closed
 * level is reported to that service. The service reference is copied to a submenu when it is first
 * pushed, so every level reaches the same host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elravex.MediaEngine.Primitives;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Elravex.MediaEngine.Controls;
using Elravex.Utils;
using Elravex.Utils.Extensions;
using Elravex.Utils.Statistic;
using SysControl = System.Windows.Controls;

namespace Elravex.MediaEngine.Menu
{
    /// <summary>
    /// the base type for all menu items, this control is this is the ContextMenu State.
    /// It can contains methods and event for the whole cascading menu system.
    /// </summary>
    public class PlayerMenu : UserControl
    {
        /// <summary>
        /// The bottom entry is MenuContentRoot's initial content when that is a UIElement; every
        /// entry pushed after it is a PlayerMenu.
        /// </summary>
        private readonly Stack<UIElement> _menuContentStack = new Stack<UIElement>();

        public PlayerMenu()
        {
            Loaded += PlayerMenu_Loaded;

            Singleton<Log>.Instance.WriteLog("+++ PlayerMenu instance created, {0}", GetHashCode());
        }

        /// <summary>
        /// Logs destruction with the same hash code as the constructor's log line, so an instance's
        /// lifetime can be traced.
        /// </summary>
        ~PlayerMenu()
        {
            Singleton<Log>.Instance.WriteLog("+++ PlayerMenu instance destoryed, {0}", GetHashCode());
        }

        public MenuIdentify MenuId
        {
            get { return (MenuIdentify)GetValue(MenuIdentifyProperty); }
            set { SetValue(MenuIdentifyProperty, value); }
        }

        public static readonly DependencyProperty MenuIdentifyProperty =
            DependencyProperty.Register("MenuIdentify", typeof(MenuIdentify), typeof(PlayerMenu), new PropertyMetadata(MenuIdentify.Menu_Id_Unknown));

        public string MenuTitle
        {
            get
            {
                return GetValue(MenuTitleProperty) as string;
            }
            set { SetValue(MenuTitleProperty, value); }
        }

        public static readonly DependencyProperty MenuTitleProperty =
            DependencyProperty.Register("MenuTitle", typeof(string), typeof(PlayerMenu),
                                        new PropertyMetadata(MenuIdentify.Menu_Id_Unknown.ToString()));

        public bool HasSubMenu
        {
            get
            {
                // Counts only PlayerMenu entries, so a plain root element at the bottom of the
                // stack does not count as a submenu.
                return _menuContentStack.OfType<PlayerMenu>().Count() > 0;
            }
        }

        public ContentControl MenuContent { get; private set; }
        /// <summary>
        /// Held weakly so a menu does not keep its service alive; MenuService returns null when the
        /// reference is unset or its target is gone, and every caller here checks for that.
        /// </summary>
        public WeakReference<PlayerMenuService> WeakMenuService { get; set; }

        public PlayerMenuService MenuService
        {
            get
            {
                if (WeakMenuService == null)
                {
                    return null;
                }

                PlayerMenuService menuService;

                if (WeakMenuService.TryGetTarget(out menuService))
                {
                    return menuService;
                }

                return null;
            }
        }
        /// <summary>
        /// Weak link to the menu that opened this one, set by OpenSubMenu.
        /// </summary>
        public WeakReference<PlayerMenu> Owner { get; set; }
        private static readonly string ContentElementName = "MenuContentRoot";
        private bool _isSetUp;

        private void PlayerMenu_Loaded(object sender, RoutedEventArgs e)
        {
            // A cached menu is loaded again each time it is shown; it is set up only the first
            // time, so its root content and its button handlers are not added twice.
            if (_isSetUp)
            {
                return;
            }
            _isSetUp = true;

            MenuContent = FindName(ContentElementName) as ContentControl;

            if (MenuContent != null)
            {
                if (MenuContent.Content!=null)
                {
                    var ele = MenuContent.Content as UIElement;
                    if (ele != null)
                    {
                        _menuContentStack.Push(ele);
                    }
                }
            }

            // Only buttons whose attached button type is not Button_Unknown are wired, found
            // breadth-first through the logical tree.
            var buttons =this.GetLogicalChildrenBreadthFirst().OfType<Button>().Where(o => CustomButtonInfo.GetButtonType(o) != PlayerButtonType.Button_Unknown).ToList();

            foreach (var button in buttons)
            {
                button.Click+=OnMenuButtonClick;
            }
        }

        private void OnMenuButtonClick(object sender, RoutedEventArgs e)
        {
            if (MenuService != null && MenuService.MenuHost != null)
            {
                // The type comes from the CustomButtonInfo attached value; a sender that is not a
                // DependencyObject is reported as Button_Unknown.
                PlayerButtonType buttonType=PlayerButtonType.Button_Unknown;
                var dependencyObject = sender as DependencyObject;
                if (dependencyObject != null)
                {
                    buttonType = CustomButtonInfo.GetButtonType(dependencyObject);
                }

                MenuService.MenuHost.onMenuAction(sender, new PlayerMenuActionEventArgs{ButtonType = buttonType,Menu =this });
            }
        }

        /// <summary>
        /// Handle the user click UI action on some of the menu items.
        /// </summary>
        /// <param name="sender">the ui panel that user clicked on</param>
        /// <param name="type">the button type that sent the action</param>
        protected void OnMenuAction(object sender, PlayerButtonType type = PlayerButtonType.Button_Unknown)
        {
            if (MenuService != null && MenuService.MenuHost != null)
            {
                MenuService.MenuHost.onMenuAction(sender, new PlayerMenuActionEventArgs { ButtonType = type, Menu = this });
            }
        }

        /// <summary>
        /// Open the submenu in current parent menu.
        /// </summary>
        /// <param name="id">the sub menu id we want to display to user.</param>
        public void OpenSubMenu(MenuIdentify id)
        {
            // The menu instance comes from the MenuFactory singleton; a null result opens nothing.
            PlayerMenu subMenu = Singleton<MenuFactory>.Instance.GetMenuByType(id);

            if (subMenu != null)
            {
                //setup the new menu instance parent-child information
                subMenu.Owner = new WeakReference<PlayerMenu>(this);

                if (MenuService != null && MenuService.MenuHost != null)
                {
                    // The data context is requested from the host by id before the menu is shown;
                    // without a service or host, the submenu keeps its own data context.
                    subMenu.DataContext = MenuService.MenuHost.GetMenuDataContextById(id);
                }

                InternalOpenSubMenu(subMenu);
            }
        }

        private void InternalOpenSubMenu(PlayerMenu subMenu)
        {
            // Without a content host found on load, no submenu is opened or reported.
            if (MenuContent == null)
                return;

            //is the new UI opened? and is it the latest menu?
            if (_menuContentStack.Contains(subMenu))
            {
                // An already open submenu is brought back to the top: everything above it and the
                // submenu itself are popped, then it is pushed again, e.g. stack root, A, B, C
                // with A opened again becomes root, A.
                UIElement pop = null;
                while (_menuContentStack.Count > 0)
                {
                    pop = _menuContentStack.Pop();
                    if (pop == subMenu)
                    {
                        break;
                    }
                }

                _menuContentStack.Push(pop);

                MenuContent.Content = pop;

            }
            else
            {
                _menuContentStack.Push(subMenu);
                // Only new entries get the service reference; a reopened menu already has it from
                // its first push.
                subMenu.WeakMenuService = this.WeakMenuService;
                MenuContent.Content = subMenu;
            }

            if (_menuContentStack.Count > 0 && MenuService != null)
            {
                // Reported for both the new and the reopened case whenever a service is available.
                MenuService.OnMenuOpened(new PlayerMenuActionEventArgs { Menu = subMenu, ButtonType = PlayerButtonType.Button_Unknown });
            }
        }

        /// <summary>
        /// Close the latest menu, if it's the last one in the stack. tell the service to close the whole system.
        /// </summary>
        public void CloseTopSubMenu()
        {
            if (MenuContent == null || MenuService == null)
            {
                return;
            }

            // A stack holding only a non-menu root element is left as is, so that root content
            // stays shown.
            if (!HasSubMenu)
            {
                return;
            }

            if (_menuContentStack.Count > 0)
            {
                var popMenu = _menuContentStack.Pop();
                if (popMenu is PlayerMenu)
                {
                    MenuService.OnTopMenuClosed(new PlayerMenuActionEventArgs { Menu = popMenu as PlayerMenu, ButtonType = PlayerButtonType.Button_Unknown });
                }
            }

            // E.g. root, A becomes root, and root is shown again; when the popped menu was the
            // bottom entry, the stack empties and the service is asked to close this top menu.
            if (_menuContentStack.Count > 0)
            {
                var topMenuElement = _menuContentStack.Peek();
                MenuContent.Content = topMenuElement;
            }
            else
            {
                MenuService.CloseTopMenu();
            }
        }      

        /// <summary>
        /// Records a statistics event, then offers an upgrade; only the right button opens the
        /// store detail page for the app id from AppSetting, and the other results do nothing.
        /// </summary>
        protected void NotifyByPro()
        {
            StatisticsHelper.onEvent("PurchaseDialog", "主动点击");

            var customMessageBox =
                new CustomMessageBox()
                {
                    Caption = Utility.GetResourcesString("AppToast"),
                    Message = Utility.GetResourcesString("SettingUpgradeToProMsg"),
                    LeftButtonContent = Utility.GetResourcesString("CancelName"),
                    RightButtonContent = Utility.GetResourcesString("YesName"),
                    IsFullScreen = false

                };
            customMessageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.RightButton:
                        StatisticsHelper.onEvent("Purchase", "主动点击");

                        var marketplaceDetailTask = new MarketplaceDetailTask
                        {
                            ContentIdentifier = AppSetting.Instance.GetAppID(AppType.LanreLinPro),
                            ContentType = MarketplaceContentType.Applications
                        };
                        marketplaceDetailTask.Show();
                        break;
                    case CustomMessageBoxResult.LeftButton:
                        break;

                    case CustomMessageBoxResult.None:
                        break;

                    default:
                        break;
                }
            };

            customMessageBox.Show();
        }
    }
}
