/*
 * Streams frames from the first video camera found as WPF bitmaps. StartAsync must run first: it
 * initializes capture on that camera, picks its color source and starts a realtime BGRA8 frame
 * reader wired to Arrived. Arrived drops frames closer than 200 ms apart, copies pixels into a new
 * frozen bitmap and raises Frame. DisposeAsync unhooks and stops the reader before releasing the
 * capture.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace Evtedor.Windows;

public sealed class CameraService : IAsyncDisposable
{
    MediaCapture? capture;
    MediaFrameReader? reader;
    long lastTick;

    public event Action<BitmapSource>? Frame;

    public async Task StartAsync()
    {
        var cameras = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        // Throwing here, before any capture object exists, leaves nothing for DisposeAsync to
        // release.
        if (cameras.Count == 0) throw new InvalidOperationException("No camera is available. Choose a photo instead.");

        capture = new MediaCapture();
        // Cpu memory preference asks for frames in system memory, so the SoftwareBitmap read in
        // Arrived is filled.
        await capture.InitializeAsync(new MediaCaptureInitializationSettings
        {
            VideoDeviceId = cameras[0].Id,
            StreamingCaptureMode = StreamingCaptureMode.Video,
            MemoryPreference = MediaCaptureMemoryPreference.Cpu,
        });

        var source = capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
            ?? throw new InvalidOperationException("The camera has no supported video stream.");

        reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
        reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
        reader.FrameArrived += Arrived;
        var status = await reader.StartAsync();
        if (status != MediaFrameReaderStartStatus.Success)
            throw new InvalidOperationException("Unable to start the camera: " + status);
    }

    void Arrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Limit preview to ~5 fps.
        var now = Environment.TickCount64;
        // Example: after a frame at tick 1000 is shown, one at 1150 is dropped and one at 1200
        // passes.
        if (now - Interlocked.Read(ref lastTick) < 200) return;
        Interlocked.Exchange(ref lastTick, now);

        // A frame arriving while DisposeAsync releases the reader can raise
        // ObjectDisposedException, which is ignored.
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            using var softwareBitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (softwareBitmap == null) return;
            using var bitmap = SoftwareBitmap.Convert(softwareBitmap,
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

            // Four bytes per pixel with no row padding, matching the PixelWidth * 4 stride below;
            // a 640x480 frame needs 1,228,800 bytes.
            var bytes = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
            bitmap.CopyToBuffer(bytes.AsBuffer());
            var image = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96,
                PixelFormats.Pbgra32, null, bytes, bitmap.PixelWidth * 4);
            // Freezing lets Frame subscribers on another thread, such as the UI thread, use the
            // bitmap.
            image.Freeze();
            Frame?.Invoke(image);
        }
        catch (ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (reader != null)
        {
            // Unhooking first stops new frames from reaching Arrived while the reader stops.
            reader.FrameArrived -= Arrived;
            await reader.StopAsync();
            reader.Dispose();
            reader = null;
        }
        capture?.Dispose();
        capture = null;
    }
}
