/*
 * Runs a hardware H.264 or HEVC Media Foundation encoder that takes BGRA textures on a caller's
 * D3D11 device and returns encoded frames as byte arrays. The constructor chooses the first
 * matching hardware transform, unlocks it for asynchronous use, gives it the device through a DXGI
 * device manager, sets the output type and then the input type, applies codec options, and builds
 * a video processor with a ring of four NV12 targets before it announces the start of streaming.
 * Callers then loop on NextEvent: on 601 they call Input with a texture, on 602 they call Output.
 * After Drain they keep taking output until 603 arrives. COM methods are called through their
 * vtable positions using the delegate signatures declared here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static WinCapture;

// Media Foundation hardware encoder (H.264 or HEVC) used in asynchronous mode on WinCapture's own
// D3D11 device. Each BGRA frame is turned into NV12 on the GPU by the D3D11 video processor, so
// the picture never leaves video memory.
class Encoder
{
    // "cbr", "vbr" or "quality" (--rc); null keeps the encoder's own default.
    public static string RateControl;

    /// <summary>
    /// mft is the transform; events and codec are further interfaces queried from it. videoDevice,
    /// videoContext, processorEnum and processor carry out the BGRA to NV12 conversion.
    /// </summary>
    readonly IntPtr mft, events, codec, videoDevice, videoContext, processorEnum, processor;
    // NV12 targets rotate through a small ring, so the encoder never reads one being written.
    readonly IntPtr[] nv12 = new IntPtr[4], outViews = new IntPtr[4];
    /// <summary>
    /// Each BGRA texture gets one input view, made the first time Input sees it. The map grows with
    /// every distinct texture passed in.
    /// </summary>
    readonly Dictionary<IntPtr, IntPtr> inViews = new Dictionary<IntPtr, IntPtr>();   // BGRA texture -> input view
    /// <summary>
    /// Index of the NV12 target the next Input writes; it goes 0, 1, 2, 3, 0.
    /// </summary>
    int slot;

    static readonly Guid VideoEncoders = new Guid("f79eac7d-e545-4387-bdee-d647d7bde42a");   // MFT_CATEGORY_VIDEO_ENCODER
    static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
    static readonly Guid NV12 = new Guid("3231564e-0000-0010-8000-00aa00389b71");
    static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
    static readonly Guid HEVC = new Guid("43564548-0000-0010-8000-00aa00389b71");
    static readonly Guid MajorType = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    static readonly Guid SubType = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    static readonly Guid FrameSize = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
    static readonly Guid FrameRate = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    static readonly Guid AvgBitrate = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    static readonly Guid InterlaceMode = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    static readonly Guid AsyncUnlock = new Guid("e5666d6b-3422-4eb6-a421-da7db1f8e207");     // MF_TRANSFORM_ASYNC_UNLOCK
    static readonly Guid LowLatency = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");      // CODECAPI_AVLowLatencyMode
    static readonly Guid RateControlMode = new Guid("1c0608e9-370c-4710-8a58-cb6181c42423"); // CODECAPI_AVEncCommonRateControlMode
    static readonly Guid ForceKey = new Guid("398c1b98-8353-475a-9ef2-8f265d260345");        // CODECAPI_AVEncVideoForceKeyFrame

    /// <summary>
    /// Stdcall signatures of the COM methods called below; the interface pointer comes first, as
    /// every COM method takes it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Call(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void GetObj(IntPtr self, out IntPtr p);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetPtr(IntPtr self, out IntPtr p);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetPtr(IntPtr self, IntPtr p);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetIid(IntPtr self, ref Guid iid, out IntPtr p);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetAt(IntPtr self, int arg, out IntPtr p);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetAt2(IntPtr self, int a, int b, out IntPtr p);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetInt(IntPtr self, out int v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetLong(IntPtr self, out long v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetLong(IntPtr self, long v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetU32(IntPtr self, ref Guid key, int v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetU64(IntPtr self, ref Guid key, long v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetGuid(IntPtr self, ref Guid key, ref Guid v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetVar(IntPtr self, ref Guid api, ref Variant v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Message(IntPtr self, int msg, IntPtr param);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int StreamPtr(IntPtr self, int stream, IntPtr p, int flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ProcessOut(IntPtr self, int flags, int count, ref OutputBuffer buf, out int status);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Reset(IntPtr self, IntPtr device, int token);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Lock(IntPtr self, out IntPtr data, out int max, out int length);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateTex(IntPtr self, ref TexDesc desc, IntPtr init, out IntPtr tex);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateEnum(IntPtr self, ref ContentDesc desc, out IntPtr e);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateVp(IntPtr self, IntPtr e, int rateIndex, out IntPtr vp);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateView(IntPtr self, IntPtr res, IntPtr e, ref ViewDesc desc, out IntPtr view);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Blt(IntPtr self, IntPtr vp, IntPtr view, int frame, int count, ref VpStream stream);

    [StructLayout(LayoutKind.Sequential)] struct TypeInfo { public Guid Major, Sub; }
    /// <summary>
    /// Mirrors MFT_OUTPUT_DATA_BUFFER. Sequential layout pads after the int fields just as the
    /// native struct does, so the pointers line up on 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct OutputBuffer { public int StreamId; public IntPtr Sample; public int Status; public IntPtr Events; }
    // VARIANT: type tag at 0, value at 8; 24 bytes covers the 64-bit layout.
    [StructLayout(LayoutKind.Explicit, Size = 24)] struct Variant { [FieldOffset(0)] public short Kind; [FieldOffset(8)] public int Value; }
    /// <summary>
    /// Mirrors D3D11_TEXTURE2D_DESC with its sample description flattened into two ints. Fields
    /// left at zero select defaults, such as default usage and no CPU access.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct TexDesc { public int Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags; }
    /// <summary>
    /// Mirrors D3D11_VIDEO_PROCESSOR_CONTENT_DESC; FrameFormat 0 is progressive and Usage 0 is
    /// normal playback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct ContentDesc { public int FrameFormat, InRateNum, InRateDen, InWidth, InHeight, OutRateNum, OutRateDen, OutWidth, OutHeight, Usage; }
    // Input view: FourCC, dimension, mip, slice. Output view: dimension, mip, then unused.
    [StructLayout(LayoutKind.Sequential)] struct ViewDesc { public int A, B, C, D; }
    /// <summary>
    /// Mirrors D3D11_VIDEO_PROCESSOR_STREAM. Input sets only Enable and InputSurface, so each blit
    /// uses a single frame with no past or future references.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct VpStream {
        public int Enable, OutputIndex, InputFrameOrField, PastFrames, FutureFrames;
        public IntPtr PastSurfaces, InputSurface, FutureSurfaces, PastSurfacesRight, InputSurfaceRight, FutureSurfacesRight;
    }

    [DllImport("mfplat.dll")] static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll")] static extern int MFTEnumEx(Guid category, int flags, ref TypeInfo input, ref TypeInfo output, out IntPtr activates, out int count);
    [DllImport("mfplat.dll")] static extern int MFCreateMediaType(out IntPtr type);
    [DllImport("mfplat.dll")] static extern int MFCreateDXGIDeviceManager(out int token, out IntPtr manager);
    [DllImport("mfplat.dll")] static extern int MFCreateDXGISurfaceBuffer(ref Guid iid, IntPtr surface, int subresource, bool bottomUp, out IntPtr buffer);
    [DllImport("mfplat.dll")] static extern int MFCreateSample(out IntPtr sample);

    public Encoder(IntPtr device, int width, int height, int fps, int mbps, bool hevc)
    {
        Check(MFStartup(0x20070, 0), "MFStartup");   // MF_VERSION, full startup
        // The first hardware encoder that takes NV12 and gives the codec, best first (SORTANDFILTER).
        var input = new TypeInfo { Major = Video, Sub = NV12 };
        var output = new TypeInfo { Major = Video, Sub = hevc ? HEVC : H264 };
        // On success, list is a CoTaskMem array of n IMFActivate pointers that this method owns.
        Check(MFTEnumEx(VideoEncoders, 0x4 | 0x40, ref input, ref output, out IntPtr list, out int n), "MFTEnumEx");
        try {
            // Thrown inside the try, so the finally still frees the empty list.
            if (n == 0) throw new Exception("no hardware " + (hevc ? "HEVC" : "H.264") + " encoder");
            IntPtr activate = Marshal.ReadIntPtr(list);
            Guid iidTransform = new Guid("bf94c121-5b05-4e6f-8000-ba598961414d");
            // The sorted list puts the preferred encoder first. ActivateObject creates the
            // IMFTransform that this activation object describes.
            Check(Vt<GetIid>(activate, 33)(activate, ref iidTransform, out mft), "ActivateObject");
        } finally {
            // Every activation object is released, including the one used: the transform it
            // created is held separately in mft.
            for (int i = 0; i < n; i++) Marshal.Release(Marshal.ReadIntPtr(list, i * IntPtr.Size));
            Marshal.FreeCoTaskMem(list);
        }

        // An asynchronous MFT refuses every other call until it is unlocked.
        Check(Vt<GetPtr>(mft, 8)(mft, out IntPtr attrs), "GetAttributes");
        // This has to come before any other transform call, such as setting the D3D manager or the
        // media types.
        U32(attrs, AsyncUnlock, 1);
        Marshal.Release(attrs);

        // The token returned here has to be passed to ResetDevice, which binds the caller's device
        // to the manager.
        Check(MFCreateDXGIDeviceManager(out int token, out IntPtr manager), "MFCreateDXGIDeviceManager");
        Check(Vt<Reset>(manager, 7)(manager, device, token), "ResetDevice");
        // Message 2 hands the manager to the transform, so it reads input from D3D11 surfaces
        // rather than system memory.
        Check(Vt<Message>(mft, 23)(mft, 2, manager), "MFT_MESSAGE_SET_D3D_MANAGER");
        Marshal.Release(manager);   // the transform keeps its own reference

        // Output type first, then input: encoders only offer inputs once the output is known.
        IntPtr type = MediaType(output.Sub, width, height, fps);
        // Bits per second: 8 gives 8,000,000. mbps must stay below 2148, or the product overflows
        // int.
        U32(type, AvgBitrate, mbps * 1000000);
        // The type is released before the result is checked, so the reference is dropped on
        // failure as well.
        int hr = Vt<StreamPtr>(mft, 16)(mft, 0, type, 0);
        Marshal.Release(type);
        Check(hr, "SetOutputType");
        type = MediaType(NV12, width, height, fps);
        hr = Vt<StreamPtr>(mft, 15)(mft, 0, type, 0);
        Marshal.Release(type);
        Check(hr, "SetInputType");

        Guid iidCodec = new Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
        Check(Marshal.QueryInterface(mft, ref iidCodec, out codec), "ICodecAPI");
        // -1 is VARIANT_TRUE, and the HRESULT is not checked.
        Value(LowLatency, 11 /* VT_BOOL */, -1);   // best effort: not every encoder knows it
        if (RateControl != null) {
            // eAVEncCommonRateControlMode: CBR 0, unconstrained VBR 2, quality 3.
            int mode = RateControl == "cbr" ? 0 : RateControl == "vbr" ? 2 : RateControl == "quality" ? 3
                     : throw new ArgumentException("unknown rate control " + RateControl);
            Check(Value(RateControlMode, 19 /* VT_UI4 */, mode), "CODECAPI_AVEncCommonRateControlMode");
        }
        Guid iidEvents = new Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d");
        // NextEvent reads the transform's need-input, have-output and drain events through this
        // interface.
        Check(Marshal.QueryInterface(mft, ref iidEvents, out events), "IMFMediaEventGenerator");

        // BGRA -> NV12 on the GPU: a video processor on the same device and its immediate context.
        Guid iidVideoDevice = new Guid("10ec4d5b-975a-4689-b9e4-d0aac30fe333"), iidVideoContext = new Guid("61f21c45-3c0e-4a74-9cea-67100d9ad5e4");
        Check(Marshal.QueryInterface(device, ref iidVideoDevice, out videoDevice), "ID3D11VideoDevice");
        // GetImmediateContext returns nothing, hence the void delegate. The context is released
        // once videoContext holds its own reference through QueryInterface.
        Vt<GetObj>(device, 40)(device, out IntPtr context);   // GetImmediateContext
        hr = Marshal.QueryInterface(context, ref iidVideoContext, out videoContext);
        Marshal.Release(context);
        Check(hr, "ID3D11VideoContext");
        // Input and output have the same size and rate, so the processor converts only the pixel
        // format, with no scaling.
        var content = new ContentDesc { InRateNum = fps, InRateDen = 1, InWidth = width, InHeight = height,
                                        OutRateNum = fps, OutRateDen = 1, OutWidth = width, OutHeight = height };
        Check(Vt<CreateEnum>(videoDevice, 10)(videoDevice, ref content, out processorEnum), "CreateVideoProcessorEnumerator");
        Check(Vt<CreateVp>(videoDevice, 4)(videoDevice, processorEnum, 0, out processor), "CreateVideoProcessor");
        for (int i = 0; i < nv12.Length; i++) {
            // The render-target bind flag lets each NV12 texture serve as a video processor output
            // view.
            var d = new TexDesc { Width = width, Height = height, MipLevels = 1, ArraySize = 1, Format = 103 /* NV12 */,
                                  SampleCount = 1, BindFlags = 0x20 /* render target */ };
            Check(Vt<CreateTex>(device, 5)(device, ref d, IntPtr.Zero, out nv12[i]), "CreateTexture2D NV12");
            // A is the view dimension and B, the mip slice, stays 0.
            var view = new ViewDesc { A = 1 /* TEXTURE2D */ };
            Check(Vt<CreateView>(videoDevice, 9)(videoDevice, nv12[i], processorEnum, ref view, out outViews[i]), "CreateVideoProcessorOutputView");
        }

        // Begin-streaming comes before start-of-stream; only after both does the transform begin
        // sending need-input events.
        Check(Vt<Message>(mft, 23)(mft, 0x10000000, IntPtr.Zero), "MFT_MESSAGE_NOTIFY_BEGIN_STREAMING");
        Check(Vt<Message>(mft, 23)(mft, 0x10000003, IntPtr.Zero), "MFT_MESSAGE_NOTIFY_START_OF_STREAM");
    }

    // Blocks until the transform's next event: 601 need input, 602 have output, 603 drain complete.
    public int NextEvent()
    {
        // Flag 0 makes GetEvent wait until an event is queued.
        Check(Vt<GetAt>(events, 3)(events, 0, out IntPtr ev), "GetEvent");
        int hr = Vt<GetInt>(ev, 33)(ev, out int type);
        Marshal.Release(ev);
        Check(hr, "IMFMediaEvent.GetType");
        return type;
    }

    public void Input(IntPtr texture, long pts, long duration)
    {
        // A texture seen before reuses its cached view.
        if (!inViews.TryGetValue(texture, out IntPtr view)) {
            var d = new ViewDesc { B = 1 /* TEXTURE2D */ };
            Check(Vt<CreateView>(videoDevice, 8)(videoDevice, texture, processorEnum, ref d, out view), "CreateVideoProcessorInputView");
            inViews[texture] = view;
        }
        // The current slot is used, then the index moves on. With four targets, a target is
        // written again only after three more frames have gone in.
        int i = slot;
        slot = (slot + 1) % nv12.Length;
        var stream = new VpStream { Enable = 1, InputSurface = view };
        // A single enabled stream is blitted into nv12[i], which turns the BGRA view into NV12 on
        // the GPU.
        Check(Vt<Blt>(videoContext, 53)(videoContext, processor, outViews[i], 0, 1, ref stream), "VideoProcessorBlt");

        Guid iidTex = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
        // Wraps subresource 0 of the NV12 texture as a media buffer; false means top-down rows.
        Check(MFCreateDXGISurfaceBuffer(ref iidTex, nv12[i], 0, false, out IntPtr buffer), "MFCreateDXGISurfaceBuffer");
        IntPtr sample = IntPtr.Zero;
        try {
            Check(MFCreateSample(out sample), "MFCreateSample");
            // The sample takes its own reference to the buffer, so the finally block releases both
            // local references.
            Check(Vt<SetPtr>(sample, 42)(sample, buffer), "AddBuffer");
            Check(Vt<SetLong>(sample, 36)(sample, pts), "SetSampleTime");           // 100 ns units
            Check(Vt<SetLong>(sample, 38)(sample, duration), "SetSampleDuration");
            Check(Vt<StreamPtr>(mft, 24)(mft, 0, sample, 0), "ProcessInput");
        } finally {
            if (sample != IntPtr.Zero) Marshal.Release(sample);
            Marshal.Release(buffer);
        }
    }

    public byte[] Output(out long pts)
    {
        pts = 0;
        var ob = new OutputBuffer();   // no sample of ours: the hardware encoder provides its own
        // A zero sample pointer lets the encoder allocate the output sample; the status flags are
        // discarded.
        int hr = Vt<ProcessOut>(mft, 25)(mft, 0, 1, ref ob, out _);
        IntPtr buffer = IntPtr.Zero;
        try {
            // After a stream change the first offered type is set again and null is returned. The
            // caller goes on waiting for the next have-output event.
            if (hr == unchecked((int)0xC00D6D61)) {   // MF_E_TRANSFORM_STREAM_CHANGE: take the encoder's new output type
                Check(Vt<GetAt2>(mft, 14)(mft, 0, 0, out IntPtr type), "GetOutputAvailableType");
                hr = Vt<StreamPtr>(mft, 16)(mft, 0, type, 0);
                Marshal.Release(type);
                Check(hr, "SetOutputType");
                return null;
            }
            Check(hr, "ProcessOutput");
            // With no sample there is no data, so null is returned.
            if (ob.Sample == IntPtr.Zero) return null;
            // The HRESULT is ignored; if GetSampleTime fails, pts stays 0.
            Vt<GetLong>(ob.Sample, 35)(ob.Sample, out pts);
            // ConvertToContiguousBuffer gives a single buffer even when the sample holds several,
            // so one copy takes the whole frame.
            Check(Vt<GetPtr>(ob.Sample, 41)(ob.Sample, out buffer), "ConvertToContiguousBuffer");
            // Only the current length is used, not the maximum, so the array holds exactly the
            // encoded bytes.
            Check(Vt<Lock>(buffer, 3)(buffer, out IntPtr data, out _, out int length), "Lock");
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            Vt<Call>(buffer, 4)(buffer);   // Unlock
            return bytes;
        } finally {
            if (buffer != IntPtr.Zero) Marshal.Release(buffer);
            // The caller owns the sample and any event collection that ProcessOutput returns, so
            // both are released here.
            if (ob.Sample != IntPtr.Zero) Marshal.Release(ob.Sample);
            if (ob.Events != IntPtr.Zero) Marshal.Release(ob.Events);
        }
    }

    // Best effort, like the other per-frame hints: a refusal must not end the stream.
    public void ForceKeyframe() { Value(ForceKey, 19 /* VT_UI4 */, 1); }

    /// <summary>
    /// Message 1 asks for every queued frame. Output keeps giving data until NextEvent reports 603.
    /// </summary>
    public void Drain() { Check(Vt<Message>(mft, 23)(mft, 1, IntPtr.Zero), "MFT_MESSAGE_COMMAND_DRAIN"); }

    /// <summary>
    /// Returns the raw HRESULT so that each caller chooses whether to check it. Only a 4-byte value
    /// is filled in, at the VARIANT value offset.
    /// </summary>
    int Value(Guid api, short kind, int value)
    {
        var v = new Variant { Kind = kind, Value = value };
        return Vt<SetVar>(codec, 9)(codec, ref api, ref v);
    }

    static IntPtr MediaType(Guid subtype, int width, int height, int fps)
    {
        Check(MFCreateMediaType(out IntPtr type), "MFCreateMediaType");
        Gid(type, MajorType, Video);
        Gid(type, SubType, subtype);
        // Width goes in the high 32 bits and height in the low: 1920×1080 gives
        // 0x0000078000000438. The uint cast stops height from sign-extending.
        U64(type, FrameSize, (long)width << 32 | (uint)height);
        // The rate is packed the same way, as a ratio of fps to 1; 60 gives 60/1.
        U64(type, FrameRate, (long)fps << 32 | 1);
        U32(type, InterlaceMode, 2);   // progressive
        return type;
    }

    // IMFAttributes setters: SetUINT32 21, SetUINT64 22, SetGUID 24.
    static void U32(IntPtr a, Guid key, int v) { Check(Vt<SetU32>(a, 21)(a, ref key, v), "SetUINT32"); }
    static void U64(IntPtr a, Guid key, long v) { Check(Vt<SetU64>(a, 22)(a, ref key, v), "SetUINT64"); }
    static void Gid(IntPtr a, Guid key, Guid v) { Check(Vt<SetGuid>(a, 24)(a, ref key, ref v), "SetGUID"); }
}
