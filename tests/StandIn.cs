/*
 * Runs a Python stub server for one test and talks to it over HTTP. The constructor climbs from
 * the test binary's folder to find stubs/server.py, starts it on port 0, and reads the first
 * output line as the base URL. A background thread drains the rest so the server never blocks on
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LorsaVia.Tests {
  /// <summary>Runs stubs/server.py on a free port for one test.</summary>
  sealed class StandIn : IDisposable {
    readonly Process proc;
    public readonly string Url;

    public StandIn() {
      var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
      while (!File.Exists(Path.Combine(dir.FullName, "stubs", "server.py"))) dir = dir.Parent;
      proc = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir.FullName, "stubs", "server.py") + "\" --port 0") { UseShellExecute = false, RedirectStandardOutput = true });
      Url = proc.StandardOutput.ReadLine();
      new Thread(() => proc.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
    }

    public Dictionary<string, object> Call(string path, object body = null) {
      using (var http = new HttpClient()) {
        var resp = body == null ? http.GetAsync(Url + path).Result
          : http.PostAsync(Url + path, new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json")).Result;
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(resp.Content.ReadAsStringAsync().Result);
      }
    }

    public string NewCode() { return (string)Call("/api/panel/code", new { location = "Loja Centro" })["code"]; }

    public static void Wait(Func<bool> done) {
      // Polls up to 200 times at 100 ms, about 20 seconds, and returns without error on timeout.
      for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(100);
    }

    /// <summary>
    /// Errors are swallowed, for example when the process has already exited.
    /// </summary>
    public void Dispose() { try { proc.Kill(); proc.WaitForExit(); } catch { } }
  }
}
