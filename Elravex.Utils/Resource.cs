/*
 * Declares Resource, an empty public class with no members or behavior.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.IO.IsolatedStorage;
using System.Windows.Resources;
using System.Resources;

namespace Elravex.Utils
{
    public class Resource
    {
    }
}
