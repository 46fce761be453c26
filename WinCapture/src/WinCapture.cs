using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

// Captures one window (by HWND) or a whole monitor with Windows.Graphics.Capture and
// hardware-encodes the picture.
//
//   WinCapture --hwnd <hwnd>|--monitor [--fps 60] [--pipe <name> | --probe]
//
// --probe runs the whole pipeline until the first few frames have been encoded, writes
// "ok" and exits; it proves the chosen encoder works on this machine without needing a
// pipe back to the parent.
static class WinCapture
{
    static int fps = 60, mbps = 30;
    static bool hevc, cursor = true, probe, monitor;
    static IntPtr hwnd;
    static string pipeName;

    // A private D3D11 device and its immediate context; all copies stay on the GPU.
    static IntPtr device, context;
    static IntPtr[] ring = new IntPtr[8];
    static IntPtr latest;                 // newest captured frame
    static int width, height, srcW, srcH;
    static volatile bool haveFrame;
    static volatile int exitCode = -1;
    static readonly object gpu = new object();   // immediate context is not thread-safe
    static long latestTime = 0, latestSeq = 0;

    [MTAThread]
    static int Main(string[] args)
    {
        try {
            for (int i = 0; i < args.Length; i++) {
                string a = args[i], v = i + 1 < args.Length ? args[i + 1] : "";
                // A flag at the end of the list gets an empty value, so numeric parses throw and
                // land in the catch below.
                if (a == "--hwnd")    { hwnd = new IntPtr(long.Parse(v)); i++; }
                else if (a == "--monitor") monitor = true;
                else if (a == "--fps") { fps  = int.Parse(v); i++; }
                else if (a == "--mbps") { mbps = int.Parse(v); i++; }
                else if (a == "--hevc") hevc = true;
                else if (a == "--cursor") { cursor = v != "0"; i++; }
                else if (a == "--pipe")   { pipeName = v; i++; }
                else if (a == "--probe")  probe = true;
                else if (a == "--rc")     { Encoder.RateControl = v; i++; }
            }
            // Exit code 2 means bad arguments or setup failure; 3 and 4 come from the capture
            // events.
            if (hwnd == IntPtr.Zero && !monitor) return Fail("no target");
            return Run();
        } catch (Exception e) { return Fail(e.GetType().Name + ": " + e.Message); }
    }

    static int Fail(string why) { Console.Error.WriteLine(why); return 2; }

    // COM interop for creating capture items and reaching the DXGI surface behind a frame.
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    interface IGraphicsCaptureItemInterop
    {
        [PreserveSig] int CreateForWindow(IntPtr window, ref Guid iid, out IntPtr result);
        [PreserveSig] int CreateForMonitor(IntPtr monitor, ref Guid iid, out IntPtr result);
    }
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    interface IDirect3DDxgiInterfaceAccess { [PreserveSig] int GetInterface(ref Guid iid, out IntPtr p); }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void Copy(IntPtr self, IntPtr dst, IntPtr src);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void CopyRegion(IntPtr self, IntPtr dst, uint dstSub, uint x, uint y, uint z, IntPtr src, uint srcSub, ref Box box);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateTex(IntPtr self, ref TexDesc desc, IntPtr init, out IntPtr tex);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetBool(IntPtr self, int on);

    [StructLayout(LayoutKind.Sequential)] struct Box { public uint Left, Top, Front, Right, Bottom, Back; }
    [StructLayout(LayoutKind.Sequential)] struct TexDesc { public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags; }

    [DllImport("d3d11.dll")]
    static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags,
                                IntPtr levels, uint count, uint sdk, out IntPtr device, out int level, out IntPtr context);
    [DllImport("d3d11.dll")]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);
    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromPoint(long pt, uint flags);
    /// <summary>
    /// The packed argument is a POINT passed by value: x in the low 32 bits, y in the high 32.
    /// </summary>
    static IntPtr MonitorFromPoint(int x, int y, uint flags) { return MonitorFromPoint((long)y << 32 | (uint)x, flags); }

    static int Run()
    {
        // Flags 0x820 request BGRA support and video support; the device is made with the hardware
        // driver and default feature levels.
        Check(D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, 0x820, IntPtr.Zero, 0, 7,
                                out device, out _, out context), "D3D11CreateDevice");
        // Turning multithread protection on is best effort; if the interface is missing the gpu
        // lock still serialises context use.
        IntPtr mt;   // multithread protection: the capture callback and the encoder both use the device
        Guid iidMt = new Guid("9B7E4E00-342C-4106-A19F-4F2704F689F0");
        if (Marshal.QueryInterface(device, ref iidMt, out mt) == 0) {
            Vt<SetBool>(mt, 5)(mt, 1);
            Marshal.Release(mt);
        }

        Guid iidDxgi = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
        Check(Marshal.QueryInterface(device, ref iidDxgi, out IntPtr dxgi), "IDXGIDevice");
        Check(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out IntPtr inspectable), "CreateDirect3D11DeviceFromDXGIDevice");
        Marshal.Release(dxgi);
        var d3dDevice = (IDirect3DDevice)Marshal.GetObjectForIUnknown(inspectable);
        Marshal.Release(inspectable);

        var interop = (IGraphicsCaptureItemInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(GraphicsCaptureItem));
        Guid itemGuid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
        // Monitor mode captures the monitor holding point (0,0), which is the primary one.
        int hr = monitor
            ? interop.CreateForMonitor(MonitorFromPoint(0, 0, 1), ref itemGuid, out IntPtr itemPtr)
            : interop.CreateForWindow(hwnd, ref itemGuid, out itemPtr);
        Check(hr, monitor ? "CreateForMonitor" : "CreateForWindow");
        GraphicsCaptureItem item = (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(itemPtr);
        Marshal.Release(itemPtr);

        srcW = item.Size.Width; srcH = item.Size.Height;
        // Clearing the low bit rounds odd sizes down, e.g. 1921x1081 becomes 1920x1080; the odd
        // column and row are cropped by the copy box.
        width = srcW & ~1; height = srcH & ~1;       // NV12 wants even dimensions
        // Rejects both tiny sources and zero sizes from an item that reports no area.
        if (width < 64 || height < 64) return Fail("too small " + srcW + "x" + srcH);

        // The newest capture lands in "latest"; each encoded frame gets its own copy from a
        // small ring, so the encoder never reads the texture the capture callback writes to.
        latest = Texture(width, height);
        for (int i = 0; i < ring.Length; i++) ring[i] = Texture(width, height);

        // Free-threaded pool: frames arrive on a worker thread, hence the gpu lock around every
        // context call.
        var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(d3dDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        pool.FrameArrived += OnFrame;
        // Code 4 is set when the captured window or monitor goes away; both wait loops stop on it.
        item.Closed += (_, _) => exitCode = 4;
        var session = pool.CreateCaptureSession(item);
        try { session.IsCursorCaptureEnabled = cursor; } catch { }
        try { session.IsBorderRequired = false; } catch { }   // no yellow rectangle around the game

        session.StartCapture();
        var enc = new Encoder(device, width, height, fps, mbps, hevc);

        Stream output;
        NamedPipeServerStream pipe = null;
        if (probe) output = Stream.Null;
        else {
            // One instance, output only, with a 4 MiB out buffer so encoded packets are not held
            // up by a slow reader.
            pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 4 << 20);
            Console.Out.WriteLine("ready " + width + " " + height);   // the trailing newline unblocks the parent's first ReadLine
            Console.Out.Flush();
            pipe.WaitForConnection();
            output = pipe;
        }

        var warmup = Stopwatch.StartNew();
        while (!haveFrame && exitCode < 0) {
            // The wait starts after the pipe connects, so time spent waiting for the parent does
            // not count against the 3 s.
            if (warmup.ElapsedMilliseconds > 3000) return Fail("no picture");
            Thread.Sleep(5);
        }
        int result = Encode(enc, output, probe ? 10 : int.MaxValue);
        try { session.Dispose(); pool.Dispose(); } catch { }
        if (probe && result == 0) { Console.Out.WriteLine("ok"); Console.Out.Flush(); }
        // An exit code set by a resize or a closed item takes precedence over the encode result.
        return exitCode >= 0 ? exitCode : result;
    }

    static void OnFrame(Direct3D11CaptureFramePool pool, object _)
    {
        using var frame = pool.TryGetNextFrame();
        if (frame == null) return;
        SizeInt32 cs = frame.ContentSize;
        // Any size change ends the run with code 3, since the textures and encoder were sized once
        // from the item at start.
        if (cs.Width != srcW || cs.Height != srcH) { exitCode = 3; return; }   // window resized
        var access = (IDirect3DDxgiInterfaceAccess)frame.Surface;
        Guid iidTex = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
        // A failed query leaves this frame uncopied; "latest" keeps the previous picture and the
        // stamp is not advanced.
        if (access.GetInterface(ref iidTex, out IntPtr tex) != 0) return;
        var box = new Box { Right = (uint)width, Bottom = (uint)height, Back = 1 };
        // Copy out immediately: the frame (and this texture) is disposed when we return.
        // The stamp is read inside the same context lock as the copy, so it is always the
        // time of the picture it describes.
        lock (gpu) {
            Vt<CopyRegion>(context, 46)(context, latest, 0, 0, 0, 0, tex, 0, ref box);
            latestTime = frame.SystemRelativeTime.Ticks;
            latestSeq++;
        }
        Marshal.Release(tex);
        haveFrame = true;
    }

    static long Now()
    {
        // Converts the performance counter to 100 ns ticks; the double avoids overflowing the
        // multiplication.
        double ticks = (double)Stopwatch.GetTimestamp() * 10000000 / Stopwatch.Frequency;
        return (long)ticks;
    }

    static int Encode(Encoder enc, Stream output, int frames)
    {
        long interval = 10000000 / fps;       // PTS step in 100 ns units
        long count = 0, lastSeq = -1, t0 = 0, pts0 = 0, lastKey = 0;
        int slot = 0;
        try {
        // 32-byte stream header: magic, version 0, header length, codec tag, width, height, then
        // time base numerator and denominator.
        byte[] head = new byte[32];
        Encoding.ASCII.GetBytes("DKIF").CopyTo(head, 0);
        BitConverter.GetBytes((short)0).CopyTo(head, 4);
        BitConverter.GetBytes((short)32).CopyTo(head, 6);
        Encoding.ASCII.GetBytes(hevc ? "HEVC" : "H264").CopyTo(head, 8);
        // Width and height are written as 16-bit values, so sizes above 32767 would not
        // round-trip.
        BitConverter.GetBytes((short)width).CopyTo(head, 12);
        BitConverter.GetBytes((short)height).CopyTo(head, 14);
        BitConverter.GetBytes(1000000).CopyTo(head, 16);
        BitConverter.GetBytes(1).CopyTo(head, 20);
        output.Write(head, 0, 32);

        while (exitCode < 0) {
            int ev = enc.NextEvent(); // 601 NEED INPUT, 602 HAVE OUTPUT, 603 DRAIN COMPLETE
            if (ev == 601) {
                // Once enough frames are in, the encoder is drained; the loop ends on 603 or when
                // exitCode is set.
                if (count >= frames) { enc.Drain(); continue; }
                // Wait for a capture that has not been handed to the encoder yet. An idle
                // Windows.Graphics.Capture delivers nothing at all, so after 200 ms the last
                // picture is sent again and a still desktop does not stall the stream.
                while (exitCode < 0) {
                    long seq, ts; bool got;
                    lock (gpu) { seq = latestSeq; ts = latestTime; }
                    // Take a capture only if it belongs to the next slot. The capture may
                    // land up to an eighth of an interval early, which is jitter, not the
                    // next index.
                    got = seq != lastSeq && (count == 0 || ts - t0 >= interval - interval / 8);
                    // 2000000 ticks is 200 ms; only after the first frame, so the stream never
                    // starts with a repeated picture.
                    if (got || (count > 0 && Now() - t0 >= 2000000)) break;
                    Thread.Sleep(1);
                }
                // The slot counter grows without bound; modulo keeps it in the eight-entry ring,
                // so a texture is reused only after eight later inputs.
                IntPtr back = ring[slot++ % ring.Length];
                long time;
                bool fresh;
                lock (gpu) {
                    Vt<Copy>(context, 47)(context, back, latest); // latest -> our queue, stamp inside the same lock
                    fresh = latestSeq != lastSeq;
                    lastSeq = latestSeq;
                    // A repeated picture has no capture time of its own, so it takes the current
                    // clock, which is in the same 100 ns units.
                    time = fresh ? latestTime : Now();
                }
                // The first frame's interval is pretended: t0 is set one interval back so its
                // duration is one step, and pts0 makes the first output timestamp zero.
                if (count == 0) { t0 = time - interval; pts0 = time; lastKey = time; }
                // Keep every timestamp strictly increasing.
                if (time <= t0) time = t0 + 10000;
                // One natural recovery point every two seconds: a damaged frame then vanishes
                // in under two seconds instead of surviving until the next IDR.
                if (time - lastKey >= 20000000) { enc.ForceKeyframe(); lastKey = time; }
                // The second time is the duration since the previous input; t0 must be updated
                // after this call, not before.
                enc.Input(back, time - pts0, time - t0);
                t0 = time;
                count++;
            } else if (ev == 602) {
                byte[] data = enc.Output(out long pts);
                if (data != null && data.Length > 0) {
                    // Each packet is 12 bytes of header, a 4-byte length then an 8-byte timestamp,
                    // followed by the payload.
                    byte[] hdr = new byte[12];
                    BitConverter.GetBytes(data.Length).CopyTo(hdr, 0);
                    // Output stamps are in 100 ns units; dividing by 10 gives microseconds,
                    // matching the 1000000/1 time base in the header.
                    BitConverter.GetBytes(pts / 10).CopyTo(hdr, 4);
                    output.Write(hdr, 0, 12);
                    output.Write(data, 0, data.Length);
                }
            } else if (ev == 603) break;
        }
        output.Flush();
        } catch (IOException) { return 0; }   // the parent closed the pipe: a clean stop, not a failure
        return 0;
    }

    static IntPtr Texture(int w, int h)
    {
        var d = new TexDesc { Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = 87 /* BGRA */,
                              SampleCount = 1, BindFlags = 0x8 | 0x20 /* shader resource | render target */ };
        Check(Vt<CreateTex>(device, 5)(device, ref d, IntPtr.Zero, out IntPtr t), "CreateTexture2D");
        return t;
    }

    public static void Check(int hr, string what) { if (hr < 0) throw new Exception(what + " failed 0x" + hr.ToString("X8")); }
    /// <summary>
    /// Reads slot n of a COM object's vtable and wraps it as a delegate; the index must match the
    /// interface's method order.
    /// </summary>
    public static T Vt<T>(IntPtr obj, int n) where T : class
    {
        IntPtr v = Marshal.ReadIntPtr(obj);
        return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(v, n * IntPtr.Size), typeof(T)) as T;
    }
}
