/*
 * Contract for an object exposing a readable and writable IsEdit flag.
 */
using Microsoft.Phone.Controls;

namespace Elravex.MediaEngine.Controls
{
    public interface IPaintable
    {
        bool IsEdit
        {
            get;
            set;
        }
    }
}
