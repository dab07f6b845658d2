/*
 * A menu host receives menu actions and supplies a data context for each menu id.
 */
namespace Elravex.MediaEngine.Menu
{
    public interface IMenuHost
    {
        void onMenuAction(object sender, PlayerMenuActionEventArgs args);

        object GetMenuDataContextById(MenuIdentify id);
    }
}
