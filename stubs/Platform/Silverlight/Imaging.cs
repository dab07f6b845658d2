// Stand-in for Silverlight's bitmaps (System.Windows.Media.Imaging) and the phone's JPEG extension
// methods: pixels decoded and JPEG encoded with SkiaSharp.
using System.IO;
using System.Linq;
using SkiaSharp;

namespace System.Windows.Media
{
    public abstract class ImageSource : DependencyObject
    {
    }

    public abstract class Transform : GeneralTransform
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        /// <summary>
        /// Premultiplied ARGB, row by row, as Silverlight keeps them.
        /// </summary>
        internal int[] PixelData { get; set; }

        public void SetSource(Stream streamSource)
        {
            streamSource.Position = 0;
            using (var bitmap = SKBitmap.Decode(streamSource))
            {
                if (bitmap == null)
                    throw new Exception("The image could not be decoded.");
                FromSkia(bitmap);
            }
        }

        internal void FromSkia(SKBitmap bitmap)
        {
            using (var converted = bitmap.Copy(SKColorType.Bgra8888))
            {
                PixelWidth = converted.Width;
                PixelHeight = converted.Height;
                var pixels = new int[PixelWidth * PixelHeight];
                System.Runtime.InteropServices.Marshal.Copy(converted.GetPixels(), pixels, 0, pixels.Length);
                PixelData = pixels;
            }
        }

        internal SKBitmap ToSkia()
        {
            var bitmap = new SKBitmap(new SKImageInfo(PixelWidth, PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
            System.Runtime.InteropServices.Marshal.Copy(PixelData, 0, bitmap.GetPixels(), PixelData.Length);
            return bitmap;
        }
    }

    /// <summary>
    /// When a bitmap is decoded: here always at once.
    /// </summary>
    public enum BitmapCreateOptions
    {
        None,
        BackgroundCreation
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
        public BitmapCreateOptions CreateOptions { get; set; }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            PixelData = new int[pixelWidth * pixelHeight];
        }

        public WriteableBitmap(BitmapSource source)
        {
            PixelWidth = source.PixelWidth;
            PixelHeight = source.PixelHeight;
            PixelData = (int[])source.PixelData.Clone();
        }

        /// <summary>
        /// A picture of the element, blank here: nothing is drawn. Its size is the element's
        /// Width and Height, or else that of its largest part, an image being as large as its
        /// source.
        /// </summary>
        public WriteableBitmap(UIElement element, Transform transform)
            : this((int)SizeOf(element).Width, (int)SizeOf(element).Height)
        {
        }

        static Size SizeOf(UIElement element)
        {
            var framework = element as FrameworkElement;
            var image = element as Controls.Image;
            var source = image == null ? null : image.Source as BitmapSource;
            var size = source == null ? new Size(0, 0) : new Size(source.PixelWidth, source.PixelHeight);
            foreach (var child in element.VisualChildren.OfType<UIElement>())
            {
                var part = SizeOf(child);
                size = new Size(Math.Max(size.Width, part.Width), Math.Max(size.Height, part.Height));
            }
            if (framework != null && !double.IsNaN(framework.Width))
                size.Width = framework.Width;
            if (framework != null && !double.IsNaN(framework.Height))
                size.Height = framework.Height;
            return size;
        }

        /// <summary>
        /// Draws the element into the bitmap: nothing, as nothing is drawn here.
        /// </summary>
        public void Render(UIElement element, Transform transform)
        {
        }

        public void Invalidate()
        {
        }

        public int[] Pixels { get { return PixelData; } }
    }

    public static class Extensions
    {
        /// <summary>
        /// Writes the bitmap as a JPEG scaled to the given size. Orientation is not applied.
        /// </summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            using (var source = bitmap.ToSkia())
            using (var scaled = source.Resize(new SKImageInfo(targetWidth, targetHeight), new SKSamplingOptions(SKFilterMode.Linear)))
            using (var image = SKImage.FromBitmap(scaled))
            using (var data = image.Encode(SKEncodedImageFormat.Jpeg, quality))
            {
                data.SaveTo(targetStream);
            }
        }
    }
}
