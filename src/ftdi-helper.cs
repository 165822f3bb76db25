/*
 * A JSON-lines helper process that opens one FTDI adapter through FTD2XX exports bound at run
 * time, then relays requests and received bytes. Main either prints the device list for --list and
 * exits, or starts a background reader thread and hands each stdin request to Ipc.Serve, which
 * answers with id, ok and result or error. Open, Write, the baud op, ReadLoop and CloseDev share
 * the static handle and open flag, and take dllLock around their driver calls. Bind must run
 * before any export delegate is used; Open and ListDevices call it first. Received bytes go out as
 * unsolicited "rx" events, and a failed read sends "closed" and exits with code 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// ftdi-helper (.NET 4 / C#) ----------------------------------------------
// A helper served over stdin/stdout JSON-lines. Drives FTDI's FTD2XX.dll
// through LoadLibrary/GetProcAddress: load the library, read the export,
// call the export; a library MISSING an export dies at the bind, never
// later.
//
// FT_Read/FT_Write are synchronous with no cancellation, so the port reads
// by the chip's own account, once every 3 ms: FT_GetQueueStatus for the
// count waiting, FT_Read for that many bytes, give back whatever arrived.
internal static class Ipc
{
    /// <summary>
    /// Public so Bind can load the driver; SetLastError lets Bind report Marshal.GetLastWin32Error
    /// when loading fails.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr LoadLibrary(string path);
    /// <summary>
    /// Ansi because export names are byte strings and GetProcAddress has no wide-character form.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    static extern IntPtr GetProcAddress(IntPtr mod, string name);

    /// <summary>
    /// One serializer shared by request parsing, Send, and the --list output.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Serializes stdout writes so a reply from the serving thread and an rx event from the reader
    /// thread never interleave within one line.
    /// </summary>
    static readonly object outLock = new object();

    public static void Serve(Func<Dictionary<string, object>, object> handle)
    {
        // UTF-8 without a byte-order mark, so the first output line does not begin with a BOM.
        Console.OutputEncoding = new UTF8Encoding(false);
        StreamReader stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        string line;
        while ((line = stdin.ReadLine()) != null)
        {
            // Blank lines and lines that fail to parse are skipped with no reply, since no id is
            // known for them.
            if (line.Trim().Length == 0) continue;
            Dictionary<string, object> req;
            try { req = Json.Deserialize<Dictionary<string, object>>(line); }
            catch { continue; }
            // The id is echoed back unchanged so the caller can match replies; a request without
            // one gets a null id.
            object id = req.ContainsKey("id") ? req["id"] : null;
            try
            {
                object result = handle(req);
                Send(new Dictionary<string, object> { { "id", id }, { "ok", true }, { "result", result } });
                // Serving stops only after a successful close has been answered; a close that
                // throws lands in the catch and the loop keeps reading.
                if (Str(req, "op") == "close") return;
            }
            catch (Exception ex)
            {
                // Handler exceptions become error replies carrying the message, such as "NOT_OPEN"
                // or "FT_ERR_2 FT_OpenEx", and serving continues.
                Send(new Dictionary<string, object>
                {
                    { "id", id }, { "ok", false }, { "error", ex.Message }
                });
            }
        }
    }

    public static void Send(Dictionary<string, object> o)
    {
        string j = Json.Serialize(o);
        // The newline is written explicitly so every line ends in "\n" whatever the platform; the
        // flush makes each line visible at once.
        lock (outLock) { Console.Out.Write(j + "\n"); Console.Out.Flush(); }
    }

    public static string Str(Dictionary<string, object> r, string k)
    {
        // Missing or null keys give null; other values go through ToString, so the number 5
        // becomes "5".
        return r.ContainsKey(k) && r[k] != null ? r[k].ToString() : null;
    }
    /// <summary>
    /// Throws if the key is absent or the value cannot convert, which Serve turns into an error
    /// reply.
    /// </summary>
    public static uint U(Dictionary<string, object> r, string k) { return Convert.ToUInt32(r[k]); }
    public static bool B(Dictionary<string, object> r, string k)
    {
        // Only a real JSON true counts; the string "true" or the number 1 give false.
        return r.ContainsKey(k) && r[k] is bool && (bool)r[k];
    }

    public static string Hex(byte[] b)
    {
        StringBuilder sb = new StringBuilder(b.Length * 2);
        // Two lowercase digits per byte, e.g. {0x0A, 0xFF} gives "0aff".
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }
    public static byte[] FromHex(string h)
    {
        // Null is treated as empty and yields an empty array; a non-hex pair makes Convert.ToByte
        // throw.
        h = h ?? "";
        if (h.Length % 2 != 0) throw new Exception("BAD_HEX");
        byte[] b = new byte[h.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
        return b;
    }

    // PE Machine word -> bit width.
    public static int PeBits(string path)
    {
        // Any read failure, such as a missing or truncated file, gives 0, as does any machine
        // value other than the two recognised.
        try
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                // Offset 0x3c holds the PE header offset; adding 4 skips the "PE\0\0" signature to
                // land on the Machine field.
                r.BaseStream.Seek(0x3c, SeekOrigin.Begin);
                r.BaseStream.Seek(r.ReadInt32() + 4, SeekOrigin.Begin);
                ushort m = r.ReadUInt16();
                if (m == 0x014C) return 32;
                if (m == 0x8664) return 64;
                return 0;
            }
        }
        catch { return 0; }
    }

    public static T Fn<T>(IntPtr mod, string name) where T : class
    {
        IntPtr p = GetProcAddress(mod, name);
        if (p == IntPtr.Zero) throw new Exception("DLL_MISSING_EXPORT " + name);
        return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
    }
}

// Offset chain: each field aligns to its own size, the struct aligns to
// the largest of those (at least 4).
internal sealed class Layout
{
    /// <summary>
    /// Byte offset of each field, in the order of the kinds string.
    /// </summary>
    public readonly int[] Off;
    public readonly int Size;
    public Layout(string kinds)
    {
        Off = new int[kinds.Length];
        int off = 0, align = 4;
        for (int i = 0; i < kinds.Length; i++)
        {
            // 'p' is pointer-sized; every other character counts as a 4-byte field.
            int s = kinds[i] == 'p' ? IntPtr.Size : 4;
            if (s > align) align = s;
            // Rounds the running offset up to a multiple of the field size.
            off = (off + s - 1) / s * s;
            Off[i] = off;
            off += s;
        }
        // Example: "ipi" on 64-bit gives offsets 0, 8, 16, end 20, rounded to 8 for Size 24; on
        // 32-bit it gives 0, 4, 8 and Size 12.
        Size = (off + align - 1) / align * align;
    }
}

internal static class FtdiHelper
{
    const uint FT_OK = 0, OPEN_BY_SERIAL = 1;
    const byte BITS_8 = 8, STOP_1 = 0, PARITY_NONE = 0;
    const ushort FLOW_NONE = 0x0000;
    const uint PURGE_RX = 1, PURGE_TX = 2;

    // Every FTD2XX export used here is stdcall.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnCreateInfoList(out uint num);
    /// <summary>
    /// The serial and desc arrays are handed to the driver to fill; ListDevices sizes them 16 and
    /// 64 bytes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnGetInfoDetail(uint index, out uint flags, out uint type,
        out uint id, out uint locId, byte[] serial, byte[] desc,
        out IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnOpenEx(byte[] arg, uint flags, [Out] out IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnClose(IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnSetBaudRate(IntPtr handle, uint baud);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnSetDataChars(IntPtr handle, byte wordLen, byte stopBits, byte parity);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnSetFlowControl(IntPtr handle, ushort flow, byte xon, byte xoff);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnSetTimeouts(IntPtr handle, uint rd, uint wr);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnSetLatency(IntPtr handle, byte ms);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnPurge(IntPtr handle, uint mask);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnWrite(IntPtr handle, byte[] buf, uint len, out uint written);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnGetQueue(IntPtr handle, out uint rxBytes);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint FnRead(IntPtr handle, byte[] buf, uint len, out uint read);

    /// <summary>
    /// The module and the delegates below stay null until Bind; pRead is assigned last, so a
    /// non-null pRead means every export was found.
    /// </summary>
    static IntPtr lib;
    static FnCreateInfoList pCreate;
    static FnGetInfoDetail pDetail;
    static FnOpenEx pOpen;
    static FnClose pClose;
    static FnSetBaudRate pBaud;
    static FnSetDataChars pChars;
    static FnSetFlowControl pFlow;
    static FnSetTimeouts pTimeouts;
    static FnSetLatency pLatency;
    static FnPurge pPurge;
    static FnWrite pWrite;
    static FnGetQueue pQueue;
    static FnRead pRead;

    static readonly object dllLock = new object();   // serializes every call into FTD2XX
    /// <summary>
    /// The handle is meaningful only while open is true; Open and CloseDev change both inside
    /// dllLock.
    /// </summary>
    static IntPtr handle = IntPtr.Zero;
    static bool open = false;
    /// <summary>
    /// Volatile because the serving thread and the reader thread both write it, and the reader
    /// polls it.
    /// </summary>
    static volatile bool running = true;

    static int Main(string[] args)
    {
        // --list prints one JSON array and exits without reading stdin or starting the reader.
        if (args.Length > 0 && args[0] == "--list")
        {
            Console.WriteLine(Ipc.Json.Serialize(ListDevices()));
            return 0;
        }
        Thread rd = new Thread(ReadLoop);
        // Background so this thread cannot keep the process alive once Main returns.
        rd.IsBackground = true;
        rd.Start();
        Ipc.Serve(delegate(Dictionary<string, object> r)
        {
            string op = Ipc.Str(r, "op");
            // A close while nothing is open still succeeds, since CloseDev returns early, and it
            // still ends Serve.
            if (!open && op != "open" && op != "close") throw new Exception("NOT_OPEN");
            switch (op)
            {
                // A missing baud becomes 0, which makes Open skip FT_SetBaudRate.
                case "open":  return Open(Ipc.Str(r, "serial"),
                                          r.ContainsKey("baud") ? Ipc.U(r, "baud") : 0);
                case "write": return Write(Ipc.FromHex(Ipc.Str(r, "data")));
                case "baud":
                    lock (dllLock) Chk(pBaud(handle, Ipc.U(r, "baud")), "FT_SetBaudRate");
                    return null;
                // Clearing running first stops the reader from polling the handle being closed.
                case "close": running = false; CloseDev(); return null;
                default: throw new Exception("UNKNOWN_OP");
            }
        });
        running = false;   // stdin closed or close op consumed: the reader ends
        CloseDev();
        return 0;
    }

    static object Open(string serial, uint baud)
    {
        // ALREADY_OPEN is thrown before Bind, so the driver is neither loaded nor touched again.
        if (open) throw new Exception("ALREADY_OPEN");
        Bind();
        lock (dllLock)
        {
            // Open is set straight after FT_OpenEx succeeds; if a later setting step throws, the
            // caller gets an error reply but the device stays open until a close op.
            Chk(pOpen(Ascii(serial), OPEN_BY_SERIAL, out handle), "FT_OpenEx");
            open = true;
            if (baud > 0) Chk(pBaud(handle, baud), "FT_SetBaudRate");
            Chk(pChars(handle, BITS_8, STOP_1, PARITY_NONE), "FT_SetDataCharacteristics");
            Chk(pFlow(handle, FLOW_NONE, 0, 0), "FT_SetFlowControl");
            Chk(pTimeouts(handle, 200, 1000), "FT_SetTimeouts");   // 1 s write: a dead port fails instead of hanging
            // Status and exceptions from the latency step are ignored, so this step alone cannot
            // fail the open.
            try { pLatency(handle, 2); } catch { }
            Chk(pPurge(handle, PURGE_RX | PURGE_TX), "FT_Purge");  // no stale byte reads as a reply
        }
        // bits is this process's pointer width, 32 or 64.
        return new Dictionary<string, object>
        {
            { "serial", serial },
            { "bits", IntPtr.Size * 8 }
        };
    }

    static object Write(byte[] data)
    {
        uint outlen;
        lock (dllLock) Chk(pWrite(handle, data, (uint)data.Length, out outlen), "FT_Write");
        // Returns the count the driver reports as written, not data.Length.
        return outlen;
    }

    /// <summary>
    /// Polls every 3 ms while the device is closed or its receive queue is empty, and reads without
    /// sleeping while bytes keep arriving.
    /// </summary>
    static void ReadLoop()
    {
        byte[] buf = new byte[4096];
        while (running)
        {
            uint n = 0, got = 0;
            bool use;
            // A failing FT_GetQueueStatus is treated like an empty queue, so only an FT_Read error
            // ends the process.
            lock (dllLock) use = open && pQueue(handle, out n) == FT_OK;
            if (!use || n == 0) { Thread.Sleep(3); continue; }
            // At most 4096 bytes per pass; e.g. with 10000 queued, 4096 go out now and the rest in
            // the following passes.
            uint want = Math.Min(n, (uint)buf.Length);
            uint rc;
            // The open flag is checked again under the lock because a close may have run between
            // the queue check and this read; nothing is then read and the loop ends at its running
            // check.
            lock (dllLock) rc = open ? pRead(handle, buf, want, out got) : FT_OK;
            if (rc != FT_OK)
            {
                // The adapter fell (unplug / driver removal): tell the engine
                // why, then exit.
                Ipc.Send(new Dictionary<string, object>
                {
                    { "ev", "closed" }, { "error", "FT_ERR_" + rc }
                });
                running = false;
                // Exits at once, which also ends the serving thread blocked on stdin.
                Environment.Exit(3);
            }
            if (got > 0)
            {
                byte[] bytes = new byte[got];
                // Copied because buf is reused and overwritten on the next pass.
                Array.Copy(buf, bytes, (int)got);
                Ipc.Send(new Dictionary<string, object>
                {
                    { "ev", "rx" }, { "data", Ipc.Hex(bytes) }
                });
            }
        }
    }

    static void CloseDev()
    {
        // Errors from FT_Close are swallowed; a second call does nothing because open is already
        // false.
        lock (dllLock) { if (!open) return; try { pClose(handle); } catch { }
                         open = false; handle = IntPtr.Zero; }
    }

    // Adapters by serial, tagged with the bit width of this process.
    static List<Dictionary<string, object>> ListDevices()
    {
        // Any exception, including a missing driver or export, returns whatever was gathered so
        // far, an empty list when Bind fails.
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        try
        {
            Bind();
            uint n;
            // A failed count or zero devices gives an empty list.
            if (pCreate(out n) != FT_OK || n == 0) return list;
            for (uint i = 0; i < n; i++)
            {
                uint fl, ty, id, loc;
                byte[] ser = new byte[16], desc = new byte[64];
                IntPtr h;
                if (pDetail(i, out fl, out ty, out id, out loc, ser, desc, out h) != FT_OK) continue;
                string serial = AsciiZ(ser), name = AsciiZ(desc);
                // Entries without a serial are left out, since Open can only address a device by
                // serial.
                if (string.IsNullOrEmpty(serial)) continue;
                list.Add(new Dictionary<string, object>
                {
                    { "key", serial },
                    { "name", string.IsNullOrEmpty(name) ? serial : name },
                    { "vendor", "FTDI" },
                    { "serial", serial },
                    { "ftType", ty },
                    { "bits", IntPtr.Size * 8 },
                    { "usable", true },
                    { "iso15765", true }
                });
            }
        }
        catch { }
        return list;
    }

    static void Bind()
    {
        // Binding happens once every export is found; if an export is missing, each later bind
        // fails the same way.
        if (pRead != null) return;
        // Loaded by bare name, so Windows uses its normal DLL search order.
        lib = Ipc.LoadLibrary("ftd2xx.dll");
        if (lib == IntPtr.Zero) throw new Exception("FTD2XX_MISSING " + Marshal.GetLastWin32Error());
        pCreate = Ipc.Fn<FnCreateInfoList>(lib, "FT_CreateDeviceInfoList");
        pDetail = Ipc.Fn<FnGetInfoDetail>(lib, "FT_GetDeviceInfoDetail");
        pOpen = Ipc.Fn<FnOpenEx>(lib, "FT_OpenEx");
        pClose = Ipc.Fn<FnClose>(lib, "FT_Close");
        pBaud = Ipc.Fn<FnSetBaudRate>(lib, "FT_SetBaudRate");
        pChars = Ipc.Fn<FnSetDataChars>(lib, "FT_SetDataCharacteristics");
        pFlow = Ipc.Fn<FnSetFlowControl>(lib, "FT_SetFlowControl");
        pTimeouts = Ipc.Fn<FnSetTimeouts>(lib, "FT_SetTimeouts");
        pLatency = Ipc.Fn<FnSetLatency>(lib, "FT_SetLatencyTimer");
        pPurge = Ipc.Fn<FnPurge>(lib, "FT_Purge");
        pWrite = Ipc.Fn<FnWrite>(lib, "FT_Write");
        pQueue = Ipc.Fn<FnGetQueue>(lib, "FT_GetQueueStatus");
        pRead = Ipc.Fn<FnRead>(lib, "FT_Read");
    }

    static void Chk(uint st, string fn)
    {
        // Example: status 2 from FT_OpenEx becomes "FT_ERR_2 FT_OpenEx".
        if (st != FT_OK) throw new Exception("FT_ERR_" + st + " " + fn);
    }

    static byte[] Ascii(string s)
    {
        // One byte per character, keeping the low 8 bits, plus a terminating zero; e.g. "AB" gives
        // {0x41, 0x42, 0}, and null gives just the terminator.
        byte[] b = new byte[(s ?? "").Length + 1];
        for (int i = 0; i < (s ?? "").Length; i++) b[i] = (byte)s[i];
        return b;
    }
    static string AsciiZ(byte[] b)
    {
        // Stops at the first zero byte, or uses the whole buffer when none is found; surrounding
        // spaces are trimmed.
        int n = Array.IndexOf(b, (byte)0);
        if (n < 0) n = b.Length;
        return Encoding.ASCII.GetString(b, 0, n).Trim();
    }
}
