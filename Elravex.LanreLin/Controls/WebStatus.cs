using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace Elravex.LanreLin.Controls
{
    /// <summary>
    /// web browser status
    /// </summary>
    public enum WebStatus
    {
        /// <summary>
        /// nither loading nor not
        /// </summary>
        Normal,

        /// <summary>
        /// the browser can go forward
        /// </summary>
        CanGo,

        /// <summary>
        /// the browser can stop loading
        /// </summary>
        CanStop,
    }
}
