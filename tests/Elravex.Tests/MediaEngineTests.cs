using System;
using System.Windows.Media.Imaging;
using Elravex.MediaEngine;
using Xunit;

namespace Elravex.Tests
{
    public class MediaEngineTests
    {
        [Fact]
        public void MediaHubImageBuildsItsNamedElementsAndSetSourceFillsThem()
        {
            var hubImage = new MediaHubImage();
            var sample = new BitmapImage(new Uri("/sample.jpg", UriKind.Relative));
            var icon = new BitmapImage(new Uri("/icon.png", UriKind.Relative));

            hubImage.SetSource(sample, icon, "Holiday.mp4");

            Assert.Same(hubImage.LayoutRoot, hubImage.Content);
            Assert.Equal(new object[] { hubImage.SampleImage, hubImage.TitleText, hubImage.IcomImage }, hubImage.LayoutRoot.Children);
            Assert.Same(sample, hubImage.SampleImage.Source);
            Assert.Same(icon, hubImage.IcomImage.Source);
            Assert.Equal("Holiday.mp4", hubImage.TitleText.Text);
        }
    }
}
