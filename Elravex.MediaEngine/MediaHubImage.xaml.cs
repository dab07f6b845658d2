/*
 * WPF user control showing a sample image, an icon image and a title, all set together through
 * SetSource.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace Elravex.MediaEngine {
    public partial class MediaHubImage : UserControl {
        public MediaHubImage() {
            // Loads the markup and creates the named elements, so it must run before SetSource
            // writes to them.
            InitializeComponent();
        }

        public void SetSource(ImageSource sampleImage, ImageSource iconImage, string title) {
            SampleImage.Source = sampleImage;
            IcomImage.Source = iconImage;
            TitleText.Text = title;
        }
    }
}
