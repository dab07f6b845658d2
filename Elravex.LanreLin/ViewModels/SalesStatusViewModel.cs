using System.Windows;
using System.IO.IsolatedStorage;

namespace Elravex.LanreLin.ViewModels
{
    /// <summary>
    /// Seleted Value Change Handler
    /// </summary>
    /// <param name="sender">the selector</param>
    /// <param name="args">event args</param>
    public delegate void SeletedValueChangeEvent(object sender, SeletedValueChangeEventArgs args);
}
