/*
 * Wraps a Direct3D 9 render-target texture as the back buffer of a WPF D3DImage and copies decoded
 * FFmpeg frames into it. The constructor fixes the frame size and builds the device, texture and
 * surface once. UpdateFrame then locks the image, copies plane 0 into the surface row by row and
 * marks the whole area dirty so WPF redraws it. Dispose releases the native objects, and after
 * that UpdateFrame does nothing.
 */
using FFmpeg.AutoGen;
using SharpDX.Direct3D9;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MediaStreamProcessor
{
    /// <summary>
    /// Render the decoded FFmpeg video AVFrames as WPF D3DImage
    /// </summary>
    public class D3DVideoRenderer : D3DImage, IDisposable
    {
        private Direct3D _direct3D;
        private Device _device;
        private Texture _renderTexture;
        private Surface _renderSurface;

        /// <summary>
        /// Set once in the constructor, so every frame must have this size.
        /// </summary>
        private int _width;
        private int _height;
        private bool _isDisposed;

        /// <summary>
        /// Get window desktop handle
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        private static extern IntPtr GetDesktopWindow();

        /// <summary>
        /// Initialize a D3D renderer for a certain video resolution
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public D3DVideoRenderer(int width, int height)
        {
            _width = width;
            _height = height;

            InitializeD3D9();
        }

        private void InitializeD3D9()
        {
            // Creation of the D3D9 environment
            _direct3D = new Direct3D();

            // The desktop window is both focus and device window; nothing is ever presented to it,
            // because output goes only to the texture.
            IntPtr hwnd = GetDesktopWindow();

            PresentParameters parameters = new PresentParameters
            {
                Windowed = true,
                SwapEffect = SwapEffect.Discard,
                DeviceWindowHandle = hwnd
            };

            // Multithreaded lets the device be used from threads other than the one that created
            // it.
            const CreateFlags createFlags = CreateFlags.HardwareVertexProcessing | CreateFlags.Multithreaded;

            _device = new Device(_direct3D,
                                0,
                                DeviceType.Hardware,
                                hwnd,
                                createFlags,
                                parameters);

            // A8R8G8B8 is 4 bytes per pixel, which the copy in UpdateFrame relies on.
            _renderTexture = new Texture(_device, _width, _height, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
            _renderSurface = _renderTexture.GetSurfaceLevel(0);

            // WPF displays whatever is written into this native surface.
            SetBackBuffer(D3DResourceType.IDirect3DSurface9, _renderSurface.NativePointer);
        }

        /// <summary>
        /// Render a new video frame
        /// </summary>
        /// <param name="frame"></param>
        public unsafe void UpdateFrame(AVFrame* frame)
        {
            // A null frame or a disposed renderer returns without touching the surface.
            if (_isDisposed || frame == (AVFrame*)0)
                return;

            // Keeps WPF from reading the back buffer while it is being written. The finally block
            // unlocks it even if the copy throws.
            Lock();

            try
            {
                var dataRectangle = _renderSurface.LockRectangle(LockFlags.None);

                try
                {
                    byte* framePtr = frame->data[0];
                    byte* surfacePtr = (byte*)dataRectangle.DataPointer;
                    // The two strides can differ because of row padding. For width 1920, 7680
                    // bytes are copied per row, but each pointer advances by its own stride, for
                    // example 7744 for the frame and 7680 for the surface.
                    Int32 frameStride = frame->linesize[0];
                    Int32 surfaceStride = dataRectangle.Pitch;

                    for (Int32 row = 0; row < _height; row++)
                    {
                        // Copies only the visible row width of 4-byte pixels, with the surface
                        // pitch as the destination limit. Plane 0 is assumed to already hold
                        // 4-byte pixels matching A8R8G8B8 at the constructor's size.
                        Buffer.MemoryCopy(framePtr, surfacePtr, surfaceStride, _width * 4);
                        framePtr += frameStride;
                        surfacePtr += surfaceStride;
                    }
                }
                finally
                {
                    _renderSurface.UnlockRectangle();
                }

                // Must be added between Lock and Unlock for WPF to refresh the image.
                AddDirtyRect(new Int32Rect(0, 0, _width, _height));
            }
            finally
            {
                Unlock();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (_isDisposed)
                return;

            // Only an explicit Dispose releases the wrappers, in reverse order of creation; the
            // finalizer just marks the object disposed.
            if (disposing)
            {
                _renderSurface?.Dispose();
                _renderTexture?.Dispose();
                _device?.Dispose();
                _direct3D?.Dispose();
            }

            _isDisposed = true;
        }

        ~D3DVideoRenderer()
        {
            Dispose(false);
        }
    }
}
