/*
 * Runs the built bridge program as a child process and checks its behaviour only through what it
 * writes to standard output and how it exits. Each test writes PPM pictures into a temporary
 * folder, which the program reads as its senders through NDI_STUB_SOURCES. The test then starts a
 * Bridge and reads length-prefixed packets, where kind 1 holds JSON status and kind 2 holds an
 * RGBA preview. Commands go in as JSON lines on standard input. Bridge.Status skips packets until
 * a predicate holds, so most waits are polling loops bounded at about 15 seconds.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace NdiBridge.Tests;

public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// Holds the temporary folders made by Folder, which Dispose deletes recursively; xUnit builds
    /// a fresh instance per test, so this list only ever holds one test's folders.
    /// </summary>
    private readonly List<string> folders = [];

    [Fact]
    public void Discovery_reports_senders_sorted_and_at_least_once_a_second()
    {
        var folder = Folder();
        using var bridge = new Bridge(folder);
        var first = bridge.Status(_ => true);
        Assert.Equal("searching", State(first));
        // Two status packets taken back to back with no predicate must differ by 900 to 2000 in
        // updatedAt, which checks the once-a-second cadence with slack for scheduling.
        var second = bridge.Status(_ => true);
        Assert.InRange(
            second.GetProperty("updatedAt").GetInt64() - first.GetProperty("updatedAt").GetInt64(),
            900, 2000);

        // Senders are written B before A, so the sorted sources list can't come from creation
        // order.
        Sender(folder, "B");
        Sender(folder, "A");
        var found = bridge.Status(status => Names(status).Length == 2);
        Assert.Equal(["A", "B"], Names(found));
    }

    [Fact]
    public void Selection_follows_first_source_option_select_command_and_vanishing()
    {
        var folder = Folder();
        Sender(folder, "A");
        Sender(folder, "B", width: 6);
        using (var automatic = new Bridge(folder))
        {
            var connecting = automatic.Status(_ => true);
            // With no --source argument, the very first status already names A, the first sender
            // by name, while still connecting.
            Assert.Equal(("connecting", "A"), (State(connecting), Selected(connecting)));
            automatic.Status(status => State(status) == "connected" && Selected(status) == "A");
        }

        using var bridge = new Bridge(folder, "--source", "B");
        bridge.Status(status => State(status) == "connected" && Width(status) == 6);
        // An unparseable line must not stop the program, because the select after it must still
        // take effect; the spaces in " A " check that the name is trimmed.
        bridge.Send("not a command");
        bridge.Send("""{"command":"select","source":" A "}""");
        bridge.Status(status => State(status) == "connected" && Selected(status) == "A"
            && Width(status) == 4);

        // After A's file is deleted, one source remains; the state must fall to source-available
        // while selectedSource still reads A.
        File.Delete(Path.Combine(folder, "A.ppm"));
        var fallen = bridge.Status(status => Names(status).Length == 1);
        Assert.Equal(("source-available", "A"), (State(fallen), Selected(fallen)));
    }

    [Fact]
    public void Preview_is_rgba_at_most_480_wide_and_ten_a_second()
    {
        var folder = Folder();
        Sender(folder, "Camera", 960, 540);
        using var bridge = new Bridge(folder);
        var connected = bridge.Status(status => State(status) == "connected");
        Assert.Equal((960, 540), (Width(connected), connected.GetProperty("height").GetInt32()));
        Assert.InRange(connected.GetProperty("fps").GetDouble(), 29.96, 29.98);

        var previews = new List<byte[]>();
        var clock = Stopwatch.StartNew();
        // Collects every preview for one second; at ten a second, the bound of 12 leaves timing
        // slack, and at least one must arrive.
        while (clock.ElapsedMilliseconds < 1000)
        {
            var packet = bridge.Next();
            if (packet[0] == 2)
            {
                previews.Add(packet);
            }
        }
        Assert.InRange(previews.Count, 1, 12);
        var preview = previews[0];
        // After the kind byte come the width at offset 1 and the height at offset 5, as
        // little-endian int32, then RGBA pixels from offset 9; 960x540 scaled to 480 wide keeps
        // the aspect at 480x270, so 9 + 480*270*4 = 518409 bytes.
        Assert.Equal(480, BinaryPrimitives.ReadInt32LittleEndian(preview.AsSpan(1)));
        Assert.Equal(270, BinaryPrimitives.ReadInt32LittleEndian(preview.AsSpan(5)));
        Assert.Equal(9 + 480 * 270 * 4, preview.Length);
        // The first pixel is opaque red and the last pixel of the first row opaque blue, matching
        // the halves Sender draws.
        Assert.Equal([255, 0, 0, 255], preview[9..13]);
        Assert.Equal([0, 0, 255, 255], preview[(9 + 479 * 4)..(9 + 480 * 4)]);
    }

    [Fact]
    public void Stop_command_and_end_of_input_exit_zero()
    {
        var folder = Folder();
        Sender(folder, "A");
        using (var stopped = new Bridge(folder))
        {
            stopped.Status(status => State(status) == "connected");
            stopped.Send("""{"command":"stop"}""");
            Assert.Equal(0, stopped.Exit());
        }

        using var closed = new Bridge(folder);
        closed.Status(status => State(status) == "connected");
        closed.CloseInput();
        Assert.Equal(0, closed.Exit());
    }

    [Fact]
    public void Failures_report_missing_runtime_and_unstarted_finder()
    {
        // runtime false sets LD_LIBRARY_PATH to empty instead of the ndi folder beside the tests;
        // the program must then report runtime-missing and exit with 3.
        using (var missing = new Bridge(Folder(), runtime: false))
        {
            Assert.Equal("runtime-missing", State(missing.Status(_ => true)));
            Assert.Equal(3, missing.Exit());
        }

        // A senders path that doesn't exist must give state error and exit code 6.
        using var noFinder = new Bridge(Path.Combine(Folder(), "absent"));
        Assert.Equal("error", State(noFinder.Status(_ => true)));
        Assert.Equal(6, noFinder.Exit());
    }

    public void Dispose()
    {
        foreach (var folder in folders)
        {
            Directory.Delete(folder, true);
        }
    }

    private string Folder()
    {
        // CreateTempSubdirectory appends a random suffix to the prefix, so tests running in
        // parallel get distinct folders.
        var folder = Directory.CreateTempSubdirectory("ndi-senders").FullName;
        folders.Add(folder);
        return folder;
    }

    /// <summary>Writes a sender for the NDI stand-in: a picture red on its left half, blue on its right.</summary>
    private static void Sender(string folder, string name, int width = 4, int height = 2)
    {
        var header = Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n");
        var picture = new byte[header.Length + width * height * 3];
        header.CopyTo(picture, 0);
        for (var i = 0; i < width * height; i++)
        {
            // Each pixel gets one 255 channel: offset 0 (red) for columns below width/2, offset 2
            // (blue) otherwise; with width 4, columns 0 and 1 are red and 2 and 3 blue, and an odd
            // width puts the middle column in blue.
            picture[header.Length + i * 3 + (i % width < width / 2 ? 0 : 2)] = 255;
        }
        var path = Path.Combine(folder, name + ".ppm");
        // Writing to .part and then moving makes the .ppm appear complete, so the program never
        // sees a half-written picture.
        File.WriteAllBytes(path + ".part", picture);
        File.Move(path + ".part", path);
    }

    private static string? State(JsonElement status) => status.GetProperty("state").GetString();

    private static string? Selected(JsonElement status) => status.GetProperty("selectedSource").GetString();

    private static int Width(JsonElement status) => status.GetProperty("width").GetInt32();

    private static string[] Names(JsonElement status) =>
        status.GetProperty("sources").EnumerateArray().Select(source => source.GetString()!).ToArray();
}

/// <summary>The built program started against the NDI stand-in, with a folder of senders.</summary>
internal sealed class Bridge : IDisposable
{
    private readonly Process process;

    public Bridge(string senders, params string[] arguments) : this(senders, true, arguments)
    {
    }

    public Bridge(string senders, bool runtime, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NdiBridge.dll"));
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        start.Environment["NDI_STUB_SOURCES"] = senders;
        start.Environment["LD_LIBRARY_PATH"] = runtime ? Path.Combine(AppContext.BaseDirectory, "ndi") : "";
        process = Process.Start(start)!;
    }

    public void Send(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    public void CloseInput() => process.StandardInput.Close();

    /// <summary>Reads one packet: a little-endian int32 length, then the payload.</summary>
    public byte[] Next()
    {
        var output = process.StandardOutput.BaseStream;
        var length = new byte[4];
        output.ReadExactly(length);
        // The prefix counts only the payload bytes; ReadExactly throws if the program closes its
        // output partway through a packet.
        var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
        output.ReadExactly(payload);
        return payload;
    }

    /// <summary>Reads packets until a status packet matches; the program sends one at least once a second.</summary>
    public JsonElement Status(Func<JsonElement, bool> match)
    {
        var clock = Stopwatch.StartNew();
        // The time limit is checked only between packets, so a Next call that blocks can wait past
        // it.
        while (clock.Elapsed < TimeSpan.FromSeconds(15))
        {
            var packet = Next();
            if (packet[0] == 1)
            {
                var status = JsonDocument.Parse(packet.AsMemory(1)).RootElement;
                if (match(status))
                {
                    return status;
                }
            }
        }
        throw new TimeoutException("No matching status packet.");
    }

    public int Exit()
    {
        // Draining the remaining output in the background keeps the program from blocking on a
        // full pipe while it shuts down.
        _ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        Assert.True(process.WaitForExit(10000));
        return process.ExitCode;
    }

    public void Dispose()
    {
        // A test that fails during a wait leaves the program running; killing it here keeps it
        // from outliving the test.
        if (!process.HasExited)
        {
            process.Kill();
        }
        process.Dispose();
    }
}
