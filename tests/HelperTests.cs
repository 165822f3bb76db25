/*
 * Runs the helper executable as a child process under Mono, with FTD2XX_DIR pointing at a fresh
 * temporary directory in which each file stands for an adapter named by its serial. Each test
 * sends JSON request lines and checks the exact JSON replies, events and exit code. Helper queues
 * stdout lines from a background reader so that Read can wait for them. HelperTests seeds FT0001
 * with stale bytes, and Opened opens it before tests that need an open adapter.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// Runs ftdi-helper.exe under Mono as the engine does: request lines go to its stdin and its JSON
// lines are read back from stdout with a time limit.
internal sealed class Helper : IDisposable
{
    /// <summary>
    /// The path comes from an assembly metadata attribute keyed "Helper"; First throws if that
    /// attribute is absent.
    /// </summary>
    static readonly string Exe = typeof(Helper).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "Helper").Value;
    readonly Process proc;
    /// <summary>
    /// Filled by the OutputDataReceived handler and drained by Read, which blocks until a line
    /// arrives.
    /// </summary>
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public Helper(string adapters, string args = "")
    {
        // The executable path is quoted so spaces survive, and extra arguments such as "--list"
        // follow it.
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args);
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.EnvironmentVariables["FTD2XX_DIR"] = adapters;
        proc = Process.Start(psi);
        // The handler is attached before BeginOutputReadLine so no line is missed; null Data marks
        // the end of the stream and is skipped.
        proc.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
        proc.BeginOutputReadLine();
    }

    /// <summary>
    /// An explicit "\n" keeps the line ending the same on every platform, and Flush pushes the
    /// request out at once.
    /// </summary>
    public void Send(string line) { proc.StandardInput.Write(line + "\n"); proc.StandardInput.Flush(); }
    public void EndInput() { proc.StandardInput.Close(); }
    public string Ask(string line) { Send(line); return Read(1)[0]; }

    // The next n lines, sorted: a reply and an event it causes may come in either order.
    public string[] Read(int n)
    {
        string[] got = new string[n];
        // Each line gets up to 10 seconds before the assertion fails the test.
        for (int i = 0; i < n; i++) Assert.True(lines.TryTake(out got[i], 10000), "no line from the helper");
        // Ordinal sort puts "{\"ev\"" before "{\"id\"" because 'e' < 'i', which fixes the expected
        // order in WriteComesBackAsRx.
        return got.OrderBy(l => l, StringComparer.Ordinal).ToArray();
    }

    public int ExitCode()
    {
        Assert.True(proc.WaitForExit(10000), "the helper did not exit");
        return proc.ExitCode;
    }

    /// <summary>
    /// A helper that is still running is killed so it cannot outlive the test.
    /// </summary>
    public void Dispose() { if (!proc.HasExited) proc.Kill(); proc.Dispose(); }
}

public class HelperTests : IDisposable
{
    const string OpenReq = "{\"id\":1,\"op\":\"open\",\"serial\":\"FT0001\",\"baud\":500000}";
    const string OpenReply = "{\"id\":1,\"ok\":true,\"result\":{\"serial\":\"FT0001\",\"bits\":64}}";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own random directory.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    readonly string adapter;

    public HelperTests()
    {
        adapter = Path.Combine(dir, "FT0001");
        File.WriteAllText(adapter, "stale");
    }

    /// <summary>
    /// The recursive delete also removes the .empty subdirectory and FT0002.
    /// </summary>
    public void Dispose() { Directory.Delete(dir, true); }

    Helper Opened()
    {
        Helper h = new Helper(dir);
        Assert.Equal(OpenReply, h.Ask(OpenReq));
        return h;
    }

    [Fact]
    public void RequestsWithoutAdapter()
    {
        using (Helper h = new Helper(dir))
        {
            Assert.Equal("{\"id\":7,\"ok\":false,\"error\":\"NOT_OPEN\"}", h.Ask("{\"id\":7,\"op\":\"write\",\"data\":\"01\"}"));
            // A line that is not JSON must produce no reply. Otherwise the next Ask would read
            // that reply instead of the id 8 result.
            h.Send("not json");
            Assert.Equal("{\"id\":8,\"ok\":true,\"result\":null}", h.Ask("{\"id\":8,\"op\":\"close\"}"));
            Assert.Equal(0, h.ExitCode());
        }
        using (Helper h = new Helper(dir))
        {
            // Closing stdin with no requests at all must also end the helper with code 0.
            h.EndInput();
            Assert.Equal(0, h.ExitCode());
        }
    }

    [Fact]
    public void ListShowsAdapterFiles()
    {
        string empty = Directory.CreateDirectory(Path.Combine(dir, ".empty")).FullName;
        using (Helper h = new Helper(empty, "--list"))
            Assert.Equal("[]", h.Read(1)[0]);
        File.WriteAllText(Path.Combine(dir, "FT0002"), "");
        // The .empty subdirectory sits inside dir but is not expected in the list, so only files
        // count as adapters.
        using (Helper h = new Helper(dir, "--list"))
        {
            Assert.Equal("[" + string.Join(",", new[] { "FT0001", "FT0002" }.Select(s =>
                "{\"key\":\"" + s + "\",\"name\":\"" + s + "\",\"vendor\":\"FTDI\",\"serial\":\"" + s +
                "\",\"ftType\":3,\"bits\":64,\"usable\":true,\"iso15765\":true}")) + "]", h.Read(1)[0]);
            Assert.Equal(0, h.ExitCode());
        }
    }

    [Fact]
    public void OpenThenClose()
    {
        using (Helper h = Opened())
        {
            Assert.Equal("{\"id\":2,\"ok\":true,\"result\":null}", h.Ask("{\"id\":2,\"op\":\"close\"}"));
            Assert.Equal(0, h.ExitCode());
        }
    }

    [Fact]
    public void WriteComesBackAsRx()
    {
        // The bytes in the file before open are stale and purged; only the written ones come back.
        using (Helper h = Opened())
        {
            h.Send("{\"id\":2,\"op\":\"write\",\"data\":\"0102ab\"}");
            Assert.Equal(new[] { "{\"ev\":\"rx\",\"data\":\"0102ab\"}", "{\"id\":2,\"ok\":true,\"result\":3}" }, h.Read(2));
        }
    }

    [Fact]
    public void FarEndBytesArriveAsRx()
    {
        using (Helper h = Opened())
        {
            // Appending to the adapter file stands in for bytes from the far end; "hi" is hex
            // 6869.
            File.AppendAllText(adapter, "hi");
            Assert.Equal("{\"ev\":\"rx\",\"data\":\"6869\"}", h.Read(1)[0]);
        }
    }

    [Fact]
    public void BaudGivesNull()
    {
        using (Helper h = Opened())
            Assert.Equal("{\"id\":2,\"ok\":true,\"result\":null}", h.Ask("{\"id\":2,\"op\":\"baud\",\"baud\":9600}"));
    }

    [Fact]
    public void PulledAdapterSendsClosedAndExits3()
    {
        using (Helper h = Opened())
        using (FileStream farEnd = new FileStream(adapter, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
        {
            File.Delete(adapter);
            farEnd.WriteByte(0x55);
            farEnd.Flush();
            Assert.Equal("{\"ev\":\"closed\",\"error\":\"FT_ERR_4\"}", h.Read(1)[0]);
            Assert.Equal(3, h.ExitCode());
        }
    }

    [Fact]
    public void ErrorReplies()
    {
        using (Helper h = new Helper(dir))
        {
            // A failed open leaves the helper able to open a real adapter next.
            Assert.Equal("{\"id\":1,\"ok\":false,\"error\":\"FT_ERR_2 FT_OpenEx\"}", h.Ask("{\"id\":1,\"op\":\"open\",\"serial\":\"FT9999\"}"));
            Assert.Equal(OpenReply, h.Ask(OpenReq));
            // A request without an id gets a null id in its reply.
            Assert.Equal("{\"id\":null,\"ok\":false,\"error\":\"UNKNOWN_OP\"}", h.Ask("{\"op\":\"reset\"}"));
            // An odd count of hex digits is rejected.
            Assert.Equal("{\"id\":3,\"ok\":false,\"error\":\"BAD_HEX\"}", h.Ask("{\"id\":3,\"op\":\"write\",\"data\":\"012\"}"));
            Assert.Equal("{\"id\":4,\"ok\":false,\"error\":\"ALREADY_OPEN\"}", h.Ask(OpenReq.Replace(":1,", ":4,")));
            // 50 baud is refused by FT_SetBaudRate, whereas 9600 in BaudGivesNull succeeds.
            Assert.Equal("{\"id\":5,\"ok\":false,\"error\":\"FT_ERR_7 FT_SetBaudRate\"}", h.Ask("{\"id\":5,\"op\":\"baud\",\"baud\":50}"));
        }
    }
}
