/*
 * Scales a borrowed Direct3D 11 texture slice and converts it into a tightly packed BGRA byte
 * array, using the D3D11 video processor. TryConvert wraps the incoming texture and takes the
 * device and immediate context from the first texture it sees. It then builds or reuses a
 * processor, output texture and staging texture for the current sizes and colour settings, blits,
 * copies to staging, maps, and copies row by row into an array rented from the shared pool. A
 * thrown exception, or an average above 12 ms after 12 calls, disables the converter and frees its
 * per-size resources, after which TryConvert returns false at once. The device and contexts are
 * released only by Dispose.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SelraRo.Client.Services;

internal sealed partial class D3D11FrameConverter : IDisposable
{
    /// <summary>
    /// Static, so conversions by every converter instance are serialized around the immediate
    /// context, which Direct3D 11 does not make thread-safe.
    /// </summary>
    private static readonly object ImmediateContextGate = new();

    /// <summary>
    /// Views are cached per native texture pointer and array slice, so a texture seen again, such
    /// as one slice of a decoder texture array, reuses its view; the cache is cleared with the
    /// processor resources.
    /// </summary>
    private readonly Dictionary<(nint Texture, uint Slice), ID3D11VideoProcessorInputView> _inputViews = new();
    /// <summary>
    /// One stream slot, refilled on each call with that call's input view.
    /// </summary>
    private readonly VideoProcessorStream[] _processorStreams = new VideoProcessorStream[1];
    /// <summary>
    /// Device taken from the first texture through GetDevice, which holds one reference that
    /// Dispose releases; nonzero means EnsureDevice has already run.
    /// </summary>
    private nint _devicePointer;
    private ID3D11DeviceContext? _immediateContext;
    private ID3D11VideoDevice? _videoDevice;
    private ID3D11VideoContext? _videoContext;
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private ID3D11Texture2D? _outputTexture;
    private ID3D11Texture2D? _stagingTexture;
    private ID3D11VideoProcessorOutputView? _outputView;
    /// <summary>
    /// These six settings record what the current processor was built for; EnsureProcessor rebuilds
    /// everything when any of them differs.
    /// </summary>
    private int _sourceWidth;
    private int _sourceHeight;
    private int _targetWidth;
    private int _targetHeight;
    private bool _sourceFullRange;
    private bool _sourceBt709;
    /// <summary>
    /// Set on the first exception or on sustained slowness; TryConvert checks it before doing any
    /// work.
    /// </summary>
    private bool _disabled;
    /// <summary>
    /// Keeps the diagnostics log to one disable message, whichever cause comes first.
    /// </summary>
    private bool _failureReported;
    /// <summary>
    /// Running count and total time over every successful call, used by ObservePerformance for the
    /// average.
    /// </summary>
    private int _performanceSamples;
    private double _performanceMilliseconds;

    public unsafe bool TryConvert(
        nint texturePointer,
        uint arraySlice,
        int sourceWidth,
        int sourceHeight,
        int targetWidth,
        int targetHeight,
        bool sourceFullRange,
        bool sourceBt709,
        out byte[] pixels,
        out int stride,
        out int bufferSize,
        out double elapsedMilliseconds)
    {
        // Outputs start empty so an early false return carries no data.
        pixels = Array.Empty<byte>();
        stride = 0;
        bufferSize = 0;
        elapsedMilliseconds = 0;
        if (_disabled || texturePointer == 0)
            return false;

        var startedTimestamp = Stopwatch.GetTimestamp();
        // Updated before each step so the disable message names the step that threw.
        var stage = "wrap-input";
        try
        {
            lock (ImmediateContextGate)
            {
                // WrapBorrowedTexture adds a reference, so disposing this wrapper at the end of
                // the block releases only that reference and leaves the caller's intact.
                using var inputTexture = WrapBorrowedTexture(texturePointer);
                stage = "ensure-device";
                EnsureDevice(inputTexture);
                stage = "ensure-processor";
                EnsureProcessor(sourceWidth, sourceHeight, targetWidth, targetHeight, sourceFullRange, sourceBt709);
                stage = "input-view";
                var inputView = GetOrCreateInputView(inputTexture, texturePointer, arraySlice);
                _processorStreams[0] = new VideoProcessorStream
                {
                    Enable = true,
                    OutputIndex = 0,
                    InputFrameOrField = 0,
                    PastFrames = 0,
                    FutureFrames = 0,
                    InputSurface = inputView
                };
                stage = "video-processor-blt";
                // One stream is drawn into output frame 0; a failure HRESULT is turned into an
                // exception below, which disables the converter.
                var result = _videoContext!.VideoProcessorBlt(
                    _processor!,
                    _outputView!,
                    0,
                    _processorStreams);
                if (result.Failure)
                    result.CheckError();

                stage = "copy-to-staging";
                if (_stagingTexture is null || _stagingTexture.NativePointer == 0)
                    throw new InvalidOperationException("D3D11 staging texture was not created");
                if (_outputTexture is null || _outputTexture.NativePointer == 0)
                    throw new InvalidOperationException("D3D11 video-processor output texture was not created");

                // GPU copy from the render-target output into the CPU-readable staging texture,
                // which Map can read.
                CopyResourceNative(
                    _immediateContext!.NativePointer,
                    _stagingTexture.NativePointer,
                    _outputTexture.NativePointer);

                stage = "map-staging";
                var map = _immediateContext.Map(_stagingTexture, 0, MapMode.Read);
                // Four bytes per BGRA pixel with no padding; for 1920x1080 the stride is 7680 and
                // bufferSize is 8,294,400. checked turns overflow into an exception, which
                // disables the converter.
                stride = checked(targetWidth * 4);
                bufferSize = checked(stride * targetHeight);
                // The rented array may be longer than bufferSize, which tells the caller how many
                // bytes are valid; the caller becomes responsible for returning the array to the
                // shared pool.
                pixels = ArrayPool<byte>.Shared.Rent(bufferSize);
                try
                {
                    try
                    {
                        fixed (byte* destination = pixels)
                        {
                            var source = (byte*)map.DataPointer;
                            // Copied row by row because the mapped RowPitch can be wider than
                            // stride; only stride bytes of each row are kept and the padding is
                            // dropped.
                            for (var row = 0; row < targetHeight; row++)
                            {
                                Buffer.MemoryCopy(
                                    source + (nint)row * map.RowPitch,
                                    destination + row * stride,
                                    stride,
                                    stride);
                            }
                        }
                    }
                    catch
                    {
                        // On a copy failure the rented array goes back to the pool and the output
                        // is emptied before rethrowing.
                        ArrayPool<byte>.Shared.Return(pixels);
                        pixels = Array.Empty<byte>();
                        throw;
                    }
                }
                finally
                {
                    // Unmap runs even when the copy throws, so the staging texture is not left
                    // mapped.
                    _immediateContext.Unmap(_stagingTexture, 0);
                }
            }
            // The start time was taken before the lock, so time spent waiting on other converters
            // counts toward the slowness average.
            elapsedMilliseconds = Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
            ObservePerformance(elapsedMilliseconds);
            return true;
        }
        catch (Exception exception)
        {
            // Any failure disables the converter and frees the per-size resources; the device and
            // contexts stay until Dispose.
            _disabled = true;
            if (!_failureReported)
            {
                _failureReported = true;
                ClientDiagnostics.Write("d3d11-present", $"GPU scale/conversion disabled at {stage}: {exception}");
            }
            DisposeProcessorResources();
            return false;
        }
    }

    /// <summary>
    /// The average covers every sample since creation, not a recent window, and is checked from the
    /// 12th call on: 12 calls totalling 150 ms average 12.5 ms and disable the path, while 144 ms
    /// averages exactly 12 and keeps it on.
    /// </summary>
    private void ObservePerformance(double elapsedMilliseconds)
    {
        _performanceSamples++;
        _performanceMilliseconds += elapsedMilliseconds;
        // Detect sustained heavyweight use and permanently turn the GPU path off.
        if (_performanceSamples < 12) return;
        var average = _performanceMilliseconds / _performanceSamples;
        if (average <= 12) return;
        _disabled = true;
        if (!_failureReported)
        {
            _failureReported = true;
            ClientDiagnostics.Write("d3d11-present", $"GPU scale/conversion disabled because it is too slow: average={average:0.00} ms");
        }
        DisposeProcessorResources();
    }

    private void EnsureDevice(ID3D11Texture2D inputTexture)
    {
        if (_devicePointer != 0)
            return;

        // GetDevice adds the reference kept in _devicePointer, which only Dispose releases.
        _devicePointer = GetDevicePointerNative(inputTexture.NativePointer);
        // Temporary wrapper with its own added reference, released when the method returns; the
        // queried video device holds its own reference.
        using var device = WrapBorrowedDevice(_devicePointer);
        _videoDevice = device.QueryInterface<ID3D11VideoDevice>();
        // The wrapper takes over the reference added by GetImmediateContext; Dispose releases it.
        _immediateContext = AcquireImmediateContextNative(_devicePointer);
        _videoContext = _immediateContext.QueryInterface<ID3D11VideoContext>();
    }

    private void EnsureProcessor(
        int sourceWidth,
        int sourceHeight,
        int targetWidth,
        int targetHeight,
        bool sourceFullRange,
        bool sourceBt709)
    {
        // Reused only when all six settings match; any change rebuilds the enumerator, processor,
        // output and staging textures, and drops the cached input views.
        if (_processor is not null &&
            _sourceWidth == sourceWidth &&
            _sourceHeight == sourceHeight &&
            _targetWidth == targetWidth &&
            _targetHeight == targetHeight &&
            _sourceFullRange == sourceFullRange &&
            _sourceBt709 == sourceBt709)
        {
            return;
        }

        DisposeProcessorResources();
        _sourceWidth = sourceWidth;
        _sourceHeight = sourceHeight;
        _targetWidth = targetWidth;
        _targetHeight = targetHeight;
        _sourceFullRange = sourceFullRange;
        _sourceBt709 = sourceBt709;

        var description = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(30, 1),
            InputWidth = (uint)sourceWidth,
            InputHeight = (uint)sourceHeight,
            OutputFrameRate = new Rational(30, 1),
            OutputWidth = (uint)targetWidth,
            OutputHeight = (uint)targetHeight,
            Usage = VideoUsage.PlaybackNormal
        };

        // Processor index 0 selects the enumerator's first rate-conversion capability for this
        // input and output size.
        _enumerator = _videoDevice!.CreateVideoProcessorEnumerator(description);
        _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);

        // BGRA render target of the target size with one mip level and one array slice, bound as
        // the processor's output.
        var outputDescription = new Texture2DDescription(
            Format.B8G8R8A8_UNorm,
            (uint)targetWidth,
            (uint)targetHeight,
            1,
            1,
            BindFlags.RenderTarget,
            ResourceUsage.Default,
            CpuAccessFlags.None);
        using var device = WrapBorrowedDevice(_devicePointer);
        _outputTexture = device.CreateTexture2D(outputDescription);
        _outputView = _videoDevice.CreateVideoProcessorOutputView(
            _outputTexture,
            _enumerator,
            new VideoProcessorOutputViewDescription
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
            });
        // Same size and format, with no binding and CPU read access, which Map needs.
        var stagingDescription = outputDescription with
        {
            BindFlags = BindFlags.None,
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read
        };
        _stagingTexture = device.CreateTexture2D(stagingDescription);

        // The whole source frame is mapped onto the whole target, so the blit scales it rather
        // than cropping it.
        var sourceRectangle = new RawRect(0, 0, sourceWidth, sourceHeight);
        var targetRectangle = new RawRect(0, 0, targetWidth, targetHeight);
        _videoContext!.VideoProcessorSetStreamFrameFormat(_processor, 0, VideoFrameFormat.Progressive);
        _videoContext.VideoProcessorSetStreamSourceRect(_processor, 0, true, sourceRectangle);
        _videoContext.VideoProcessorSetStreamDestRect(_processor, 0, true, targetRectangle);
        _videoContext.VideoProcessorSetOutputTargetRect(_processor, true, targetRectangle);
        _videoContext.VideoProcessorSetStreamAutoProcessingMode(_processor, 0, false);
        // YCbCr_Matrix 1 selects BT.709 and 0 BT.601; Nominal_Range 2 means full range 0-255 and 1
        // means studio range 16-235.
        _videoContext.VideoProcessorSetStreamColorSpace(
            _processor,
            0,
            new VideoProcessorColorSpace
            {
                YCbCr_Matrix = sourceBt709 ? 1u : 0u,
                Nominal_Range = sourceFullRange ? 2u : 1u
            });
        // RGB_Range 0 requests full-range RGB output, matching the full nominal range.
        _videoContext.VideoProcessorSetOutputColorSpace(
            _processor,
            new VideoProcessorColorSpace
            {
                RGB_Range = 0,
                Nominal_Range = 2
            });
    }

    private ID3D11VideoProcessorInputView GetOrCreateInputView(
        ID3D11Texture2D texture,
        nint texturePointer,
        uint arraySlice)
    {
        var key = (texturePointer, arraySlice);
        if (_inputViews.TryGetValue(key, out var existing))
            return existing;
        // The view is created against the current enumerator, so it becomes invalid when the
        // processor is rebuilt; the cache is cleared at that point too.
        var created = _videoDevice!.CreateVideoProcessorInputView(
            texture,
            _enumerator!,
            new VideoProcessorInputViewDescription
            {
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView
                {
                    MipSlice = 0,
                    ArraySlice = arraySlice
                }
            });
        _inputViews.Add(key, created);
        return created;
    }

    /// <summary>
    /// AddRef first so that disposing the wrapper's Release balances it and the caller's own
    /// reference survives.
    /// </summary>
    private static ID3D11Texture2D WrapBorrowedTexture(nint texturePointer)
    {
        Marshal.AddRef(texturePointer);
        return new ID3D11Texture2D(texturePointer);
    }

    private static ID3D11Device WrapBorrowedDevice(nint devicePointer)
    {
        Marshal.AddRef(devicePointer);
        return new ID3D11Device(devicePointer);
    }

    /// <summary>
    /// Frees only the objects tied to sizes and colour settings, including the cached views; the
    /// device, contexts and device pointer stay so EnsureProcessor can rebuild on the next call.
    /// </summary>
    private void DisposeProcessorResources()
    {
        foreach (var view in _inputViews.Values)
            view.Dispose();
        _inputViews.Clear();
        _outputView?.Dispose();
        _outputView = null;
        _stagingTexture?.Dispose();
        _stagingTexture = null;
        _outputTexture?.Dispose();
        _outputTexture = null;
        _processor?.Dispose();
        _processor = null;
        _enumerator?.Dispose();
        _enumerator = null;
    }

    // The three calls below go straight through the COM vtables, so the converter holds exactly
    // the references it releases: ID3D11DeviceChild::GetDevice (slot 3) and
    // ID3D11Device::GetImmediateContext (slot 40) add one each, ID3D11DeviceContext::CopyResource
    // (slot 47) takes none.
    private static unsafe nint GetDevicePointerNative(nint deviceChild)
    {
        nint device = 0;
        ((delegate* unmanaged[Stdcall]<nint, nint*, void>)(*(void***)deviceChild)[3])(deviceChild, &device);
        return device;
    }

    private static unsafe ID3D11DeviceContext AcquireImmediateContextNative(nint device)
    {
        nint context = 0;
        ((delegate* unmanaged[Stdcall]<nint, nint*, void>)(*(void***)device)[40])(device, &context);
        // Wraps the reference added by GetImmediateContext without adding another.
        return new ID3D11DeviceContext(context);
    }

    private static unsafe void CopyResourceNative(nint context, nint destination, nint source)
        => ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)(*(void***)context)[47])(context, destination, source);

    /// <summary>
    /// Per-size resources go first, then the video interfaces and the immediate context, and the
    /// GetDevice reference is released last.
    /// </summary>
    public void Dispose()
    {
        DisposeProcessorResources();
        _videoContext?.Dispose(); _videoContext = null;
        _videoDevice?.Dispose(); _videoDevice = null;
        _immediateContext?.Dispose(); _immediateContext = null;
        if (_devicePointer != 0)
        {
            Marshal.Release(_devicePointer);
            _devicePointer = 0;
        }
    }
}
