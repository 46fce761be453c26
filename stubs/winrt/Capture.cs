// A stand-in for the Windows SDK's WinRT types (Windows.winmd), used only when not building on
// Windows. It holds just the members WinCapture uses, with no behaviour: off Windows WinCapture
// stops at D3D11CreateDevice before it reaches any of them.
using System;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Graphics
{
    public struct SizeInt32 { public int Width, Height; }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable { }
    public interface IDirect3DSurface : IDisposable { }
}

namespace Windows.Graphics.Capture
{
    using Windows.Foundation;
    using Windows.Graphics.DirectX;
    using Windows.Graphics.DirectX.Direct3D11;

    public sealed class GraphicsCaptureItem
    {
        GraphicsCaptureItem() { }
        public SizeInt32 Size => throw new PlatformNotSupportedException();
        /// <summary>
        /// Adding or removing a Closed handler does nothing here and the event never fires; the
        /// Windows class raises it when the captured item is closed.
        /// </summary>
        public event TypedEventHandler<GraphicsCaptureItem, object> Closed { add { } remove { } }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        Direct3D11CaptureFramePool() { }
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat,
                                                                    int numberOfBuffers, SizeInt32 size)
            => throw new PlatformNotSupportedException();
        public event TypedEventHandler<Direct3D11CaptureFramePool, object> FrameArrived { add { } remove { } }
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => throw new PlatformNotSupportedException();
        /// <summary>
        /// Throws here, whereas the Windows TryGetNextFrame returns null when no frame is waiting.
        /// </summary>
        public Direct3D11CaptureFrame TryGetNextFrame() => throw new PlatformNotSupportedException();
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        Direct3D11CaptureFrame() { }
        public IDirect3DSurface Surface => throw new PlatformNotSupportedException();
        public SizeInt32 ContentSize => throw new PlatformNotSupportedException();
        public TimeSpan SystemRelativeTime => throw new PlatformNotSupportedException();
        public void Dispose() { }
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        GraphicsCaptureSession() { }
        public bool IsCursorCaptureEnabled { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public bool IsBorderRequired { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public void StartCapture() => throw new PlatformNotSupportedException();
        public void Dispose() { }
    }
}
