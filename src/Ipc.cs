/*
 * Runs a line-based JSON request and reply loop over standard input and output, with helpers to
 * read request fields, convert hex, read a PE file's machine type, bind native exports as
 * delegates, and lay out C structs. Serve parses each line, passes it to the handler, and answers
 * with the request's id plus either ok and result or an error message. Send writes under a lock so
 * replies from several threads don't interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

internal static class Ipc
{
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly object outLock = new object();

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr LoadLibrary(string path);
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr mod, string name);

    public static void Serve(Func<Dictionary<string, object>, object> handle)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        string line;
        while ((line = stdin.ReadLine()) != null)
        {
            // Blank lines and lines that fail to parse are skipped with no reply, since no id can
            // be recovered from them.
            if (line.Trim().Length == 0) continue;
            Dictionary<string, object> req;
            try { req = Json.Deserialize<Dictionary<string, object>>(line); }
            catch { continue; }
            object id = req.ContainsKey("id") ? req["id"] : null;
            try
            {
                object res = handle(req);
                var ok = new Dictionary<string, object>();
                ok.Add("id", id); ok.Add("ok", true); ok.Add("result", res);
                Send(ok);
                // The close op still gets its success reply before the loop ends; if the handler
                // throws on close, the loop keeps reading.
                if (Str(req, "op") == "close") return;
            }
            catch (Exception ex)
            {
                var err = new Dictionary<string, object>();
                err.Add("id", id); err.Add("ok", false); err.Add("error", ex.Message);
                Send(err);
            }
        }
    }

    public static void Send(Dictionary<string, object> o)
    {
        string s = Json.Serialize(o);
        lock (outLock) { Console.Out.Write(s + "\n"); Console.Out.Flush(); }
    }

    public static string Str(Dictionary<string, object> r, string k)
    {
        return r.ContainsKey(k) && r[k] != null ? r[k].ToString() : null;
    }

    /// <summary>
    /// Throws if the key is absent or its value can't convert; unlike Str and B there is no
    /// default.
    /// </summary>
    public static uint U(Dictionary<string, object> r, string k) { return Convert.ToUInt32(r[k]); }
    public static bool B(Dictionary<string, object> r, string k) { return r.ContainsKey(k) && r[k] is bool && (bool)r[k]; }

    public static string Hex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }
    public static byte[] FromHex(string h)
    {
        // Null counts as empty and yields an empty array; odd lengths are rejected, and non-hex
        // digits make Convert.ToByte throw.
        if (h == null) h = "";
        if (h.Length % 2 != 0) throw new Exception("BAD_HEX");
        byte[] b = new byte[h.Length / 2];
        for (int i = 0; i < b.Length; i++)
            b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
        return b;
    }

    public static int PeBits(string path)
    {
        try
        {
            using (var fs = File.OpenRead(path))
            using (var br = new BinaryReader(fs))
            {
                // Offset 0x3C holds the file offset of the PE signature, and the machine field
                // follows its 4 bytes; 0x014C gives 32, 0x8664 gives 64, and any other value or
                // read error gives 0.
                br.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                int pe = br.ReadInt32();
                br.BaseStream.Seek(pe + 4, SeekOrigin.Begin);
                ushort mach = br.ReadUInt16();
                return mach == 0x014C ? 32 : (mach == 0x8664 ? 64 : 0);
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

// offsets of C fields with natural alignment, for 4/8-byte platforms
internal sealed class Layout
{
    public readonly int[] Off;
    public readonly int Size;
    /// <summary>
    /// A 'p' is pointer-sized and any other char is 4 bytes; each field aligns to its own width and
    /// the total rounds up to the widest. For "ipi" with 8-byte pointers, offsets are 0, 8, 16 and
    /// Size is 24.
    /// </summary>
    public Layout(string kinds)
    {
        Off = new int[kinds.Length];
        int off = 0, align = 4;
        for (int i = 0; i < kinds.Length; i++)
        {
            int width = kinds[i] == 'p' ? IntPtr.Size : 4;
            if (width > align) align = width;
            off = (off + width - 1) / width * width;
            Off[i] = off;
            off += width;
        }
        Size = (off + align - 1) / align * align;
    }
}
