using System;

namespace Elravex.LanreLin.Controls
{
    /// <summary>
    /// The address was entered with the keyboard's Enter key, which closes the keyboard.
    /// </summary>
    public class EnterInputEventArgs : EventArgs
    {
    }
}
