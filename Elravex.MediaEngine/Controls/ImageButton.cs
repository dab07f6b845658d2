/*
 * Draws a custom button from two images: a new button info with image data supplies the normal and
 * pressed images, and then may run its binding action on the button.
 */
using System.Windows;
using System.Windows.Media;

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// A custom button drawn from two images, normal and pressed, taken from its button info.
    /// </summary>
    public class ImageButton : CustomButton
    {
        public ImageSource NormalImageSource { get; set; }

        public ImageSource PressedImageSource { get; set; }

        protected override void OnButtonInfoChanged(DependencyPropertyChangedEventArgs e)
        {
            var info = e.NewValue as CustomButtonInfo;
            if (info != null && info.ImageData != null)
            {
                NormalImageSource = info.ImageData.NormalImageSource;
                PressedImageSource = info.ImageData.PressedImageSource;
                // The action runs only after both images are set, and only when the info carries
                // image data.
                if (info.BindingAction != null)
                {
                    info.BindingAction(this);
                }
            }
            base.OnButtonInfoChanged(e);
        }
    }
}
