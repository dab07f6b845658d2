// Stand-in for the rendering side of the native Elravex.AVEngine: the Direct3D background that
// drew the video behind a DrawingSurfaceBackgroundGrid (here it only keeps its sizes), the video
// stretch and orientation, and a captured frame. Also WinRT's Windows.Foundation.Size, which the
// background's sizes are given in, and the phone's IDrawingSurfaceManipulationHandler, which the
// background was to the grid.
using System;

namespace Windows.Foundation
{
    public struct Size
    {
        public Size(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; set; }
        public float Height { get; set; }
    }
}

namespace Windows.Phone.Input.Interop
{
    public interface IDrawingSurfaceManipulationHandler
    {
    }
}

namespace Elravex.AVEngine
{
    public enum VideoStretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public enum VideoOrientation
    {
        Portrait,
        PortraitDown,
        Landscape,
        LandscapeRight
    }

    public sealed class Direct3DBackground : Windows.Phone.Input.Interop.IDrawingSurfaceManipulationHandler
    {
        public Windows.Foundation.Size WindowBounds { get; set; }
        public Windows.Foundation.Size NativeResolution { get; set; }
        public Windows.Foundation.Size RenderResolution { get; set; }

        /// <summary>
        /// The handle the grid draws its background from; opaque to managed code.
        /// </summary>
        public object CreateContentProvider()
        {
            return new object();
        }
    }

    /// <summary>
    /// A frame: width x height pixels, 4 bytes each in B, G, R, A order, row by row.
    /// </summary>
    public sealed class AVCaptureInfo
    {
        readonly byte[] _bits;
        readonly int _width;
        readonly int _height;

        internal AVCaptureInfo(int width, int height, uint argb)
        {
            _width = width;
            _height = height;
            _bits = new byte[width * height * 4];
            byte[] pixel = BitConverter.GetBytes(argb);
            for (int i = 0; i < _bits.Length; i += 4)
                Buffer.BlockCopy(pixel, 0, _bits, i, 4);
        }

        public byte[] GetBits()
        {
            return _bits;
        }

        public int GetWidth()
        {
            return _width;
        }

        public int GetHeight()
        {
            return _height;
        }
    }
}
