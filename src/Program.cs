/*
 * Runs a console bridge that watches the local network for NDI video sources, connects to one, and
 * writes status and downscaled preview frames to standard output as binary packets. Main
 * initializes the native runtime and hands control to RunReceiver, whose polling loop discovers
 * sources, keeps one receiver matched to the wanted source name, and captures frames. A background
 * task reads JSON commands from standard input to change the wanted source or stop the loop. Both
 * threads share only desiredSource under CommandLock and the volatile running flag. Every packet
 * is a 4-byte little-endian length followed by a payload whose first byte is 1 for JSON status or
 * 2 for an RGBA preview.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;


internal static class Program
{
    /// <summary>
    /// Guards desiredSource, which is written by the command task and read by the receive loop.
    /// </summary>
    private static readonly object CommandLock = new();
    /// <summary>
    /// An empty or blank value means no source is chosen, and RunReceiver then adopts the first
    /// discovered source.
    /// </summary>
    private static string desiredSource = "";
    /// <summary>
    /// Cleared by a "stop" command or end of standard input; volatile so the receive loop on the
    /// other thread sees the change.
    /// </summary>
    private static volatile bool running = true;
    /// <summary>
    /// Shared binary stream for all packets; SendPacket locks on it so a length prefix and its
    /// payload stay together.
    /// </summary>
    private static readonly Stream output = Console.OpenStandardOutput();

    [DllImport("Processing.NDI.Lib.x64.dll",
        EntryPoint = "NDIlib_initialize",
        CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool NdiInitialize();

    [DllImport("Processing.NDI.Lib.x64.dll",
        EntryPoint = "NDIlib_destroy",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void NdiDestroy();

    [DllImport("Processing.NDI.Lib.x64.dll",
        EntryPoint = "NDIlib_find_create_v2",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern nint NdiFindCreateV2(nint settings);

    [DllImport("Processing.NDI.Lib.x64.dll",
        EntryPoint = "NDIlib_find_destroy",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void NdiFindDestroy(nint instance);

    [DllImport("Processing.NDI.Lib.x64.dll",
        EntryPoint = "NDIlib_find_wait_for_sources",
        CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool NdiFindWaitForSources(nint instance, uint timeoutMilliseconds);

    [DllImport("Processing.NDI.Lib.x64.dll",
        EntryPoint = "NDIlib_find_get_current_sources",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern nint NdiFindGetCurrentSources(nint instance, out uint count);

    [DllImport("Processing.NDI.Lib.x64.dll",
        EntryPoint = "NDIlib_recv_create_v3",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern nint NdiRecvCreateV3(
        ref NdiRecvCreateV3Settings settings);

    [DllImport("Processing.NDI.Lib.x64.dll",
        EntryPoint = "NDIlib_recv_destroy",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void NdiRecvDestroy(nint instance);

    [DllImport("Processing.NDI.Lib.x64.dll",
        EntryPoint = "NDIlib_recv_capture_v2",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern int NdiRecvCaptureV2(
        nint instance,
        ref NdiVideoFrameV2 videoFrame,
        nint audioFrame,
        nint metadataFrame,
        uint timeoutMilliseconds);

    [DllImport("Processing.NDI.Lib.x64.dll",
        EntryPoint = "NDIlib_recv_free_video_v2",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void NdiRecvFreeVideoV2(
        nint instance,
        ref NdiVideoFrameV2 videoFrame);

    public static int Main(string[] args)
    {
        // Stops one short of the end so "--source" always has a following value; a trailing
        // "--source" is ignored and a repeated one makes the last value win.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--source")
            {
                desiredSource = args[i + 1];
            }
        }

        // Started before initialization so commands are read even while the runtime is starting
        // up.
        _ = Task.Run(ReadCommands);

        try
        {
            if (!NdiInitialize())
            {
                SendStatus("error", "NDI runtime gagal diinisialisasi");
                // Exit codes tell failures apart: 2 failed initialization, 3 missing library, 4
                // missing entry point, 5 any other exception, 6 finder creation failure, 0 normal
                // stop.
                return 2;
            }
            return RunReceiver();
        }
        catch (DllNotFoundException exception)
        {
            SendStatus("runtime-missing", "NDI Runtime 6 tidak ditemukan",
                error: exception.Message);
            return 3;
        }
        catch (EntryPointNotFoundException exception)
        {
            SendStatus("error", "Versi NDI Runtime tidak kompatibel",
                error: exception.Message);
            return 4;
        }
        catch (Exception exception)
        {
            SendStatus("error", "NDI bridge berhenti", error: exception.Message);
            return 5;
        }
        finally
        {
            try
            {
                NdiDestroy();
            }
            catch
            {
                // Native runtime could already be unloaded during shutdown.
            }
        }
    }

    private static int RunReceiver()
    {
        // Passing zero uses the finder's default settings.
        var finder = NdiFindCreateV2(nint.Zero);
        if (finder == nint.Zero)
        {
            SendStatus("error", "Pencarian source NDI gagal dimulai");
            return 6;
        }

        nint receiver = nint.Zero;
        var connectedSource = "";
        string listSignature = "";
        long lastVideoTick = 0;
        long lastStatusTick = 0;
        bool receiving = false;
        var width = 0;
        var height = 0;
        var fps = 0.0;

        try
        {
            while (running)
            {
                NdiFindWaitForSources(
                    finder,
                    receiver == nint.Zero ? 250u : 0u);

                var sources = ReadSources(finder);
                // Joining the names gives a cheap signature, so a change in membership or order
                // forces an immediate status packet.
                var currentSignature = string.Join('\n', sources);
                var wanted = DesiredSource();
                if (string.IsNullOrWhiteSpace(wanted) && sources.Count > 0)
                {
                    wanted = sources[0];
                    // Storing the auto-picked name keeps the choice stable if the list order
                    // changes later.
                    SetDesiredSource(wanted);
                }

                var hasWanted = !string.IsNullOrWhiteSpace(wanted)
                    && sources.Contains(wanted, StringComparer.Ordinal);

                // Drops the current receiver when its source vanished from the list or a different
                // source was selected; the next block then reconnects in the same pass.
                if (receiver != nint.Zero
                    && (!hasWanted || !string.Equals(
                        connectedSource,
                        wanted,
                        StringComparison.Ordinal)))
                {
                    NdiRecvDestroy(receiver);
                    receiver = nint.Zero;
                    connectedSource = "";
                    receiving = false;
                    width = 0;
                    height = 0;
                    fps = 0;
                }

                if (receiver == nint.Zero && hasWanted)
                {
                    // A zero result leaves receiver unset, so creation is simply retried on the
                    // next pass while the source is still listed.
                    receiver = CreateReceiver(wanted);
                    if (receiver != nint.Zero)
                    {
                        connectedSource = wanted;
                        receiving = false;
                    }
                }

                var now = Environment.TickCount64;
                // Status is throttled to once per 1000 ms unless the source list changed.
                if (currentSignature != listSignature
                    || now - lastStatusTick >= 1000)
                {
                    // State priority: receiving video, then a receiver waiting for frames, then
                    // sources found but none connected, then nothing found.
                    var state = receiving
                        ? "connected"
                        : receiver != nint.Zero
                            ? "connecting"
                            : sources.Count > 0
                                ? "source-available"
                                : "searching";
                    var detail = receiving
                        ? "Video NDI sedang diterima"
                        : receiver != nint.Zero
                            ? "Menunggu frame video"
                            : sources.Count > 0
                                ? "Pilih source NDI"
                                : "Mencari source pada jaringan lokal";

                    SendStatus(state, detail, sources, wanted, "", width, height, fps);
                    listSignature = currentSignature;
                    lastStatusTick = now;
                }

                if (receiver == nint.Zero)
                {
                    continue;
                }

                var frame = new NdiVideoFrameV2();
                var received = NdiRecvCaptureV2(receiver, ref frame, nint.Zero, nint.Zero, 50);
                // Any capture result other than 1 is treated as no video frame, and nothing is
                // freed for it.
                if (received != 1)
                {
                    // After 2500 ms without a forwarded preview, the stream counts as stalled and
                    // later status reports "connecting" until a frame arrives again.
                    if (receiving && lastVideoTick > 0
                        && Environment.TickCount64 - lastVideoTick > 2500)
                    {
                        receiving = false;
                    }
                    continue;
                }

                try
                {
                    now = Environment.TickCount64;
                    // Frames within 100 ms of the last preview are dropped, capping previews near
                    // 10 per second; the continue still runs the finally block, so every captured
                    // frame is freed.
                    if (frame.Data == nint.Zero
                        || frame.Xres <= 0
                        || frame.Yres <= 0
                        || now - lastVideoTick < 100)
                    {
                        continue;
                    }

                    SendPreview(frame);
                    lastVideoTick = now;
                    width = frame.Xres;
                    height = frame.Yres;
                    // For example 30000/1001 gives about 29.97; a zero denominator reports 0
                    // instead of dividing by zero.
                    fps = frame.FrameRateD == 0
                        ? 0
                        : frame.FrameRateN / (double)frame.FrameRateD;

                    // The first frame after connecting or a stall sends "connected" at once rather
                    // than waiting for the throttled status.
                    if (!receiving)
                    {
                        receiving = true;
                        SendStatus("connected", "Video NDI sedang diterima",
                            sources, wanted, "", width, height, fps);
                        lastStatusTick = now;
                    }
                }
                finally
                {
                    NdiRecvFreeVideoV2(receiver, ref frame);
                }
            }
        }
        finally
        {
            if (receiver != nint.Zero)
            {
                NdiRecvDestroy(receiver);
            }
            // Destroyed after the receiver; reached on normal exit and on exceptions, which then
            // propagate to Main's handlers.
            NdiFindDestroy(finder);
        }

        return 0;
    }

    private static List<string> ReadSources(nint finder)
    {
        // The returned array belongs to the finder, so each name is copied into a managed string
        // right away.
        var sourcePointer = NdiFindGetCurrentSources(finder, out var count);
        // At most 256 sources are read; names that are null or blank are skipped.
        var result = new List<string>((int)Math.Min(count, 256));
        var size = Marshal.SizeOf<NdiSource>();
        for (var i = 0; i < (int)Math.Min(count, 256); i++)
        {
            var item = Marshal.PtrToStructure<NdiSource>(
                nint.Add(sourcePointer, i * size));
            var name = Marshal.PtrToStringUTF8(item.Name) ?? "";
            if (!string.IsNullOrWhiteSpace(name))
            {
                result.Add(name);
            }
        }
        return result;
    }

    private static nint CreateReceiver(string sourceName)
    {
        // Both strings are unmanaged UTF-8 copies because the settings struct carries raw
        // pointers; they are freed in the finally block whether or not creation succeeded.
        var sourcePointer = Marshal.StringToCoTaskMemUTF8(sourceName);
        var receiverPointer = Marshal.StringToCoTaskMemUTF8("RealSync NDI Monitor");
        try
        {
            // The source is identified by name alone, with a zero URL.
            var settings = new NdiRecvCreateV3Settings
            {
                Source = new NdiSource
                {
                    Name = sourcePointer,
                    Url = nint.Zero
                },
                ColorFormat = 0,
                Bandwidth = 0,
                AllowVideoFields = 0,
                ReceiverName = receiverPointer
            };
            return NdiRecvCreateV3(ref settings);
        }
        finally
        {
            Marshal.FreeCoTaskMem(sourcePointer);
            Marshal.FreeCoTaskMem(receiverPointer);
        }
    }

    private static unsafe void SendPreview(NdiVideoFrameV2 frame)
    {
        // Width is capped at 480 and height keeps the aspect ratio: a 1920x1080 frame becomes
        // 480x270, since 1080 * (480 / 1920) rounds to 270, never below 1.
        var outputWidth = Math.Min(480, frame.Xres);
        var outputHeight = Math.Max(
            1,
            (int)Math.Round(frame.Yres * (outputWidth / (double)frame.Xres)));
        var rgba = new byte[outputWidth * outputHeight * 4];
        var source = (byte*)frame.Data;
        // Rows are addressed by the native stride rather than width * 4, so any row padding is
        // skipped.
        var stride = frame.LineStrideBytes;

        for (var y = 0; y < outputHeight; y++)
        {
            // Nearest-neighbour sampling: in the 1920x1080 case, output row 1 maps to source row 1
            // * 1080 / 270 = 4. The long math avoids overflow, and Math.Min keeps the index inside
            // the frame.
            var sourceY = Math.Min(frame.Yres - 1,
                (int)((long)y * frame.Yres / outputHeight));
            var row = source + sourceY * stride;
            var targetRow = y * outputWidth * 4;
            for (var x = 0; x < outputWidth; x++)
            {
                var sourceX = Math.Min(frame.Xres - 1,
                    (int)((long)x * frame.Xres / outputWidth));
                // Each source pixel is read as 4 bytes; bytes 0 and 2 are swapped into RGBA order
                // and alpha is forced to 255.
                var pixel = row + sourceX * 4;
                var target = targetRow + x * 4;
                rgba[target] = pixel[2];
                rgba[target + 1] = pixel[1];
                rgba[target + 2] = pixel[0];
                rgba[target + 3] = 255;
            }
        }

        // Payload layout is type byte 2, then width and height as little-endian int32, then
        // pixels; the 480x270 case gives 9 + 518400 = 518409 bytes.
        var payload = new byte[9 + rgba.Length];
        payload[0] = 2;
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(1, 4), outputWidth);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(5, 4), outputHeight);
        rgba.CopyTo(payload.AsSpan(9));
        SendPacket(payload);
    }

    private static async Task ReadCommands()
    {
        while (running)
        {
            var line = await Console.In.ReadLineAsync();
            // End of input means the controlling side has gone, so the receive loop is told to
            // stop too.
            if (line == null)
            {
                running = false;
                return;
            }

            try
            {
                // Each line must be a single JSON object such as
                // {"command":"select","source":"..."}; parse errors or non-string values throw and
                // are swallowed by the catch.
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                var command = root.TryGetProperty("command", out var commandElement)
                    ? commandElement.GetString()
                    : "";
                if (command == "select")
                {
                    var source = root.TryGetProperty("source", out var sourceElement)
                        ? sourceElement.GetString() ?? ""
                        : "";
                    // A select with a missing or null source clears the choice, so the receive
                    // loop adopts the first discovered source again.
                    SetDesiredSource(source);
                }
                if (command == "stop")
                {
                    running = false;
                }
            }
            catch
            {
                // Ignore malformed command and keep receiving video.
            }
        }
    }

    private static string DesiredSource()
    {
        lock (CommandLock)
        {
            return desiredSource;
        }
    }

    private static void SetDesiredSource(string source)
    {
        lock (CommandLock)
        {
            // Trimming makes a name with surrounding spaces still match the ordinal comparison
            // against discovered names.
            desiredSource = source.Trim();
        }
    }

    private static void SendStatus(
        string state,
        string detail,
        IReadOnlyCollection<string>? sources = null,
        string selectedSource = "",
        string error = "",
        int width = 0,
        int height = 0,
        double fps = 0)
    {
        using var memory = new MemoryStream();
        using (var writer = new Utf8JsonWriter(memory))
        {
            writer.WriteStartObject();
            writer.WriteString("state", state);
            writer.WriteString("detail", detail);
            writer.WriteStartArray("sources");
            // A null source list is written as an empty JSON array, so the field is always
            // present.
            foreach (var source in sources ?? [])
            {
                writer.WriteStringValue(source);
            }
            writer.WriteEndArray();
            writer.WriteString("selectedSource", selectedSource);
            writer.WriteString("error", error);
            writer.WriteNumber("width", width);
            writer.WriteNumber("height", height);
            writer.WriteNumber("fps", fps);
            // Stamped as Unix milliseconds in UTC at serialization time.
            writer.WriteNumber("updatedAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            writer.WriteEndObject();
        }
        var json = memory.ToArray();
        var payload = new byte[1 + json.Length];
        // Type byte 1 marks a UTF-8 JSON status payload.
        payload[0] = 1;
        json.CopyTo(payload.AsSpan(1));
        SendPacket(payload);
    }

    private static void SendPacket(byte[] payload)
    {
        var length = new byte[4];
        // The length prefix counts the payload including its type byte, but not the 4 prefix bytes
        // themselves.
        BinaryPrimitives.WriteInt32LittleEndian(length, payload.Length);
        lock (output)
        {
            output.Write(length);
            output.Write(payload);
            // Flushing per packet lets the reading side receive each status or preview without
            // delay.
            output.Flush();
        }
    }

    /// <summary>
    /// Passed by reference to the create call, so field order and types must match the native
    /// settings layout.
    /// </summary>
    private struct NdiRecvCreateV3Settings
    {
        public NdiSource Source;
        public int ColorFormat;
        public int Bandwidth;
        public byte AllowVideoFields;
        public nint ReceiverName;
    }

    private struct NdiSource
    {
        public nint Name;
        public nint Url;
    }

    /// <summary>
    /// Filled by the capture call and passed back unchanged to the free call; Data points to native
    /// pixel memory that is valid only until that free.
    /// </summary>
    private struct NdiVideoFrameV2
    {
        public int Xres;
        public int Yres;
        public uint FourCC;
        public int FrameRateN;
        public int FrameRateD;
        public float PictureAspectRatio;
        public int FrameFormatType;
        public long Timecode;
        public nint Data;
        public int LineStrideBytes;
        public nint Metadata;
        public long Timestamp;
    }
}
