/*
 * Hands out menu controls by MenuIdentify, creating each one on first request and returning the
 * same instance afterwards. The cache lives in the Singleton<MenuFactory> instance and is guarded
 * by one lock, so lookups and ClearCache can run from different threads.
 */
namespace Elravex.MediaEngine.Menu
{
    using System.Collections.Generic;
    using Elravex.Utils;

    public class MenuFactory : Singleton<MenuFactory>
    {
        /// <summary>
        /// One cached PlayerMenu per identifier; only non-null menus are stored.
        /// </summary>
        private readonly Dictionary<MenuIdentify, PlayerMenu> _menuInstance = new Dictionary<MenuIdentify, PlayerMenu>();

        private readonly object _lockObj = new object();

        public PlayerMenu GetMenuByType(MenuIdentify menuIdentify)
        {
            lock (_lockObj)
            {
                if (_menuInstance.ContainsKey(menuIdentify))
                {
                    return _menuInstance[menuIdentify];
                }
                else
                {
                    PlayerMenu menu = null;

                    // Menu_Id_Unknown and any identifier without a case leave menu null; that null
                    // is returned and not cached, so each such request runs the switch again.
                    switch (menuIdentify)
                    {
                        case MenuIdentify.Menu_Id_Main:
                            menu = new MainMenu();
                            break;
                        case MenuIdentify.Menu_Id_CustomButton:
                            menu = new CustomButtonMenu();
                            break;
                        case MenuIdentify.Menu_Id_PlayList:
                            menu = new PlaylistMenu();
                            break;
                        case MenuIdentify.Menu_Id_AudioTrack:
                            menu = new AudioTrackSelectMenu();
                            break;
                        case MenuIdentify.Menu_Id_PlayListStyle:
                            menu = new PlayListStyleMenu();
                            break;
                        case MenuIdentify.Menu_Id_Subtitle:
                            menu = new SubTitleSelectMenu();
                            break;
                        case MenuIdentify.Menu_Id_PlayBackRate:
                            menu = new PlaybackRateSelectMenu();
                            break;
                        case MenuIdentify.Menu_Id_AutoClose:
                            menu = new AutoCloseMenu();
                            break;
                        case MenuIdentify.Menu_Id_Unknown:
                            break;
                    }

                    if (menu != null)
                    {
                        _menuInstance[menuIdentify] = menu;
                    }

                    return menu;
                }
            }
        }

        /// <summary>
        /// Drops every cached menu so the next GetMenuByType call builds a fresh instance.
        /// </summary>
        public void ClearCache()
        {
            lock (_lockObj)
            {
                _menuInstance.Clear();
            }
        }
    }
}
