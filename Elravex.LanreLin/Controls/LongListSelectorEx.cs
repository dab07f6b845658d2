using Microsoft.Phone.Controls;

namespace Elravex.LanreLin.Controls
{
    /// <summary>
    /// The long list of the main page's panorama items.
    /// </summary>
    public class LongListSelectorEx : LongListSelector
    {
    }
}
