/*
 * Holds the agent's shared settings: its version, server addresses, per-user data-folder paths and
 * interface colours. It also has a logger, image loading from embedded resources, version
 * comparison and a URL opener. Log keeps the newest lines in memory, appends each line to a
 * size-capped file under a lock, and then raises LogAdded so listeners can refresh from Recent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace LorsaVia {
static class App {
    public const string Version = "2.6.1";
    public const string PROD = "https://www.printsolutions.example/lorsavia";
    public static readonly string[] LOCALS = { "http://localhost:3000/lorsavia", "http://127.0.0.1:3000/lorsavia" };
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorsaVia");
    public static readonly string ConfigFile = Path.Combine(DataDir, "config.json");
    public static readonly string LogFile = Path.Combine(DataDir, "agente.log");
    public static readonly string Sumatra = Path.Combine(DataDir, "SumatraPDF.exe");
    public static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    /// <summary>
    /// Needs an exact match against LOCALS, ignoring case, so a trailing slash or another port
    /// counts as not local.
    /// </summary>
    public static bool IsLocal(string server) { return LOCALS.Any(l => String.Equals(l, server, StringComparison.OrdinalIgnoreCase)); }
    // cores — grafite (metal) + dourado (logo)
    public static readonly Color Grafite = Color.FromArgb(57, 58, 62), Gold = Color.FromArgb(212, 164, 66);
    public static readonly Color Ok = Color.FromArgb(31, 138, 76), Err = Color.FromArgb(192, 57, 43), Muted = Color.FromArgb(110, 110, 115);

    static readonly object logLock = new object();
    public static readonly List<string> Recent = new List<string>();
    public static event Action LogAdded;
    public static void Log(string msg) {
        // The timestamp carries day, month and time to the second, but no year.
        string line = "[" + DateTime.Now.ToString("dd/MM HH:mm:ss") + "] " + msg;
        lock (logLock) {
            // Keeps Recent at no more than 60 lines by dropping the oldest line first.
            Recent.Add(line); if (Recent.Count > 60) Recent.RemoveAt(0);
            try { Directory.CreateDirectory(DataDir);
                  // Past 2 MiB, the log is copied over any previous ".old" file and then deleted,
                  // so at most two log files exist.
                  if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 2 * 1024 * 1024) { File.Copy(LogFile, LogFile + ".old", true); File.Delete(LogFile); }
                  File.AppendAllText(LogFile, line + Environment.NewLine, Encoding.UTF8);
            } catch { }
        }
        // Copying the handler first keeps a concurrent unsubscribe from nulling it after the
        // check. The event fires after the lock is released, and handler exceptions are ignored.
        var ev = LogAdded; if (ev != null) { try { ev(); } catch { } }
    }

    public static Icon BaseIcon(int size) {
        // Any failure to load the embedded icon falls back to the generic application icon.
        try { using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lorsavia.ico")) return new Icon(s, size, size); }
        catch { return SystemIcons.Application; }
    }
    public static Image Logo() {
        // The copy into a new Bitmap is needed because Image.FromStream needs its stream kept
        // open, and the copy lets both be disposed.
        try { using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo96.png")) using (Image i = Image.FromStream(s)) return new Bitmap(i); }
        catch { return BaseIcon(48).ToBitmap(); }
    }

    /// <summary>true se a é uma versao MAIOR que b (compara numerico por cada segmento).</summary>
    public static bool Newer(string a, string b) {
        string[] A = (a ?? "0").Split('.'), B = (b ?? "0").Split('.');
        for (int i = 0; i < 3; i++) {
            int x = 0, y = 0;
            if (i < A.Length) Int32.TryParse(A[i], out x);
            if (i < B.Length) Int32.TryParse(B[i], out y);
            if (x != y) return x > y;
        }
        return false;
    }
    /// <summary>
    /// Shell execution opens the URL with the system's default handler, and any failure is ignored.
    /// </summary>
    public static void OpenUrl(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }
}
}
