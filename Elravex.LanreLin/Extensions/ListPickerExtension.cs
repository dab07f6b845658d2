using System.Windows;
using Microsoft.Phone.Controls;

namespace Elravex.LanreLin.Extensions
{
    public static class ListPickerExtension
    {
        /// <summary>
        /// Opens the picker moved up or down by the offset (in pixels, negative is up).
        /// </summary>
        public static void TopOffsetOpen(this ListPicker picker, int offset)
        {
            picker.Margin = new Thickness(0, offset, 0, 0);
            picker.Open();
        }
    }
}
