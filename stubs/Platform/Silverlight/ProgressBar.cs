// Stand-in for Silverlight's progress bar (System.Windows.Controls.ProgressBar): a range whose
// value the app sets; nothing is drawn.
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    public class ProgressBar : RangeBase
    {
    }
}
