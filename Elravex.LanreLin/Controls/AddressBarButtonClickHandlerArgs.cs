using System;

namespace Elravex.LanreLin.Controls
{
    /// <summary>
    /// The address bar's button or Enter key: Type is "Start" (go to the address) or "End" (stop
    /// loading).
    /// </summary>
    public class AddressBarButtonClickHandlerArgs : EventArgs
    {
        public AddressBarButtonClickHandlerArgs(string type)
        {
            Type = type;
        }

        public string Type { get; private set; }
    }
}
