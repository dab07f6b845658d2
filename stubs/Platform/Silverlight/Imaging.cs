// Stand-in for Silverlight's bitmaps (System.Windows.Media.Imaging) and the phone's JPEG extension
// methods: pixels decoded and JPEG encoded with SkiaSharp.
using System.IO;
using SkiaSharp;

namespace System.Windows.Media
{
    public abstract class ImageSource : DependencyObject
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
