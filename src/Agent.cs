/*
 * Runs a background print agent: a one-time activation turns a code into a server token, then
 * Start launches three cancellable polling loops that share one authenticated HttpClient. Every 30
 * seconds a heartbeat reads the local printers, with their status and paper sizes, and posts them;
 * its success sets Connected, which gates the job loop. Every 300 ms the job loop asks for the
 * next job, downloads its PDF, prints it through an external command-line PDF tool and reports the
 * result. Every six hours an update check fetches a newer installer, waits until no job is
 * printing, checks its signature against this program's publisher and raises ExitRequested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LorsaVia
{
    internal class Agent
    {
        public Config Cfg;
        /// <summary>
        /// Set true by a successful heartbeat and false by a failed heartbeat or any 401 from Api;
        /// Work returns at once while this is false.
        /// </summary>
        public bool Connected;
        /// <summary>
        /// Becomes true on the first 401 so the refusal is logged once; only Start clears it.
        /// </summary>
        public bool KeyRefused;
        /// <summary>
        /// Friendly text of the last heartbeat failure, compared with the next one so a repeating
        /// error is logged only when its text changes.
        /// </summary>
        public string LastError = string.Empty;
        public int PrintedSinceStart;
        /// <summary>
        /// Replaced by each heartbeat; if reading printers fails, the previous list is kept.
        /// </summary>
        public List<PrinterInfo> Printers = new List<PrinterInfo>();

        private HttpClient http;
        private CancellationTokenSource cts;
        /// <summary>
        /// Volatile because the three loops run on thread-pool threads: busy lets the update check
        /// wait for a running print job, and updating stops overlapping update attempts.
        /// </summary>
        private volatile bool busy, updating;

        public event Action Changed;
        /// <summary>
        /// Copies the handler and swallows its exceptions so a failing subscriber cannot break a
        /// polling loop.
        /// </summary>
        private void Notify()
        {
            var h = Changed;
            if (h != null)
            {
                try { h(); } catch { }
            }
        }

        public Agent(Config c) { Cfg = c; }

        // ---------- ativação ----------
        public static async Task<Config> Activate(string code)
        {
            // The server comes from an environment variable when set, else from App.PROD, and is
            // stored in the returned Config for later calls.
            var server = Environment.GetEnvironmentVariable("LORSAVIA_SERVER");
            if (string.IsNullOrEmpty(server)) server = App.PROD;
            Dictionary<string, object> r;
            try
            {
                using (var h = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    var body = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "code", code } });
                    // The activation request has no Authorization header, since the token only
                    // exists after this call succeeds.
                    var resp = await h.PostAsync(server.TrimEnd('/') + "/api/agent/activate", new StringContent(body, Encoding.UTF8, "application/json"));
                    r = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await resp.Content.ReadAsStringAsync());
                }
            }
            catch (Exception e) { throw new Exception("Não consegui falar com o servidor: " + Friendly(e)); }
            // A response without "token" is a refusal: the server's "error" text is used when
            // present, else a generic message.
            if (!r.ContainsKey("token")) throw new Exception(r.ContainsKey("error") ? Convert.ToString(r["error"]) : "O servidor não aceitou o código.");
            return new Config
            {
                Server = server,
                Token = Convert.ToString(r["token"]),
                Location = Convert.ToString(r["location"]),
                InstallId = Config.NewId()
            };
        }

        // ---------- ciclo ----------
        public void Start()
        {
            // Stopping first means a second Start cancels the old loops and disposes the old
            // client instead of running two sets.
            Stop();
            cts = new CancellationTokenSource();
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // Default headers put the token and install identity on every request, including the
            // job file and update downloads that bypass Api.
            http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + Cfg.Token);
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-LorsaVia-Install", Cfg.InstallId);
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-LorsaVia-Computer", Environment.MachineName);
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-LorsaVia-Version", App.Version);
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "LorsaVia/" + App.Version);
            KeyRefused = false;
            App.Log("LorsaVia " + App.Version + " iniciado. Servidor: " + (App.IsLocal(Cfg.Server) ? "TESTE neste computador" : Cfg.Server));
            var tk = cts.Token;
            // Each loop gets the same token, so one Stop ends all of them: heartbeat every 30 s at
            // once, jobs every 300 ms after 2 s, updates every 21600000 ms (6 h) after 30 s.
            Task.Run(() => Loop(tk, 30000, 0, Heartbeat));
            Task.Run(() => Loop(tk, 300, 2000, Work));
            Task.Run(() => Loop(tk, 21600000, 30 * 1000, CheckUpdate));
        }

        public void Stop()
        {
            if (cts != null) { cts.Cancel(); cts = null; }
            if (http != null) { http.Dispose(); http = null; }
        }

        private static async Task Loop(CancellationToken tk, int every, int firstDelay, Func<Task> fn)
        {
            // Cancellation during the first delay throws, and the catch ends the loop before fn
            // ever runs.
            if (firstDelay > 0) { try { await Task.Delay(firstDelay, tk); } catch { return; } }
            while (!tk.IsCancellationRequested)
            {
                try { await fn(); }
                catch (Exception e) { App.Log("Erro: " + e.Message); }
                // The wait is counted after fn finishes, so a slow call pushes the next one back;
                // a failure in fn is logged and the loop keeps going.
                try { await Task.Delay(every, tk); } catch { break; }
            }
        }

        private string Url(string path) { return Cfg.Server.TrimEnd('/') + path; }

        private async Task<Dictionary<string, object>> Api(HttpMethod method, string path, object body)
        {
            var req = new HttpRequestMessage(method, Url(path));
            if (body != null)
                req.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
            // Uses the shared client from Start, so it must not run after Stop has disposed it.
            var resp = await http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            // A 401 marks the key refused and disconnects before throwing, so Work stops polling
            // until a heartbeat succeeds again.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                if (!KeyRefused) App.Log("A chave deste computador foi recusada. Ative de novo com um código do painel.");
                KeyRefused = true; Connected = false; Notify();
                throw new Exception("Chave recusada pelo servidor.");
            }
            if (!resp.IsSuccessStatusCode) throw new Exception("Servidor respondeu " + (int)resp.StatusCode);
            // A body that is not a JSON object yields an empty dictionary, so callers that test
            // ContainsKey simply find nothing to do.
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }
            catch { return new Dictionary<string, object>(); }
        }

        // ---------- impressoras (Windows) ----------
        static readonly string[] Virtual = { "microsoft print to pdf", "xps", "onenote", "fax", "send to", "enviar para", "pdf24", "cutepdf", "bullzip", "anydesk", "adobe pdf", "foxit", "nitro" };
        /// <summary>
        /// Maps DetectedErrorState values to status texts; values not listed leave the printer
        /// shown as ready.
        /// </summary>
        static readonly Dictionary<int, string> ErrState = new Dictionary<int, string>
        {
            {3,"Pouco papel"},{4,"Sem papel"},{5,"Pouco toner/tinta"},{6,"Sem toner/tinta"},
            {7,"Tampa aberta"},{8,"Papel atolado"},{9,"Offline"},{10,"Precisa de manutenção"},
            {11,"Bandeja de saída cheia"}
        };
        /// <summary>
        /// The subset of error states that also mark a printer not online; low paper or low toner
        /// (3, 5) still allow printing.
        /// </summary>
        static readonly int[] Blocking = { 4, 6, 7, 8, 9, 11 };

        public static List<PrinterInfo> ListPrinters()
        {
            var list = new List<PrinterInfo>();
            // Outside Windows a single simulated online printer is returned so the rest of the
            // agent can run.
            if (!App.IsWindows)
            {
                list.Add(new PrinterInfo { Name = "Impressora Simulada P&B", Online = true, Status = "Pronta (simulação)" });
                return list;
            }
            using (var s = new System.Management.ManagementObjectSearcher(
                "SELECT Name, PortName, WorkOffline, DetectedErrorState, PrinterStatus FROM Win32_Printer"))
            {
                using (var all = s.Get())
                foreach (System.Management.ManagementObject o in all)
                using (o)
                {
                    var name = Convert.ToString(o["Name"]);
                    if (string.IsNullOrEmpty(name)) continue;
                    var low = name.ToLowerInvariant();
                    // Case-insensitive substring match, so any printer whose name contains one of
                    // these words is skipped.
                    if (Virtual.Any(v => low.Contains(v))) continue;
                    var offline = o["WorkOffline"] != null && Convert.ToBoolean(o["WorkOffline"]);
                    var err = o["DetectedErrorState"] != null ? Convert.ToInt32(o["DetectedErrorState"]) : 0;
                    var pst = o["PrinterStatus"] != null ? Convert.ToInt32(o["PrinterStatus"]) : 0;
                    string st;
                    if (offline) st = "Offline";
                    else if (!ErrState.TryGetValue(err, out st)) st = "Pronta";
                    List<string> papers = null;
                    // Paper detection is best-effort; a failure leaves Papers null and the printer
                    // is still listed.
                    try { papers = PaperSizes(name, Convert.ToString(o["PortName"])); } catch { }
                    // Online needs all three: not WorkOffline, no blocking error and PrinterStatus
                    // other than 7. Example: err=5 gives status "Pouco toner/tinta" and
                    // Online=true; err=8 gives "Papel atolado" and Online=false.
                    list.Add(new PrinterInfo
                    {
                        Name = name,
                        Online = !offline && !Blocking.Contains(err) && pst != 7,
                        Status = st,
                        Papers = papers
                    });
                }
            }
            return list;
        }

        private const short DC_PAPERS = 2, DC_PAPERNAMES = 16;
        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int DeviceCapabilities(string device, string port, short capability,
            IntPtr output, IntPtr devMode);

        private static List<string> PaperSizes(string printer, string port)
        {
            var found = new HashSet<string>();
            // Calling with a null output buffer returns the number of entries, which sizes the
            // buffer for the second call.
            int n = DeviceCapabilities(printer, port, DC_PAPERS, IntPtr.Zero, IntPtr.Zero);
            // The bound rejects an error result (zero or negative) and implausible counts before
            // allocating.
            if (n > 0 && n < 1000)
            {
                // Each paper code is a 16-bit value, hence two bytes per entry.
                IntPtr buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(n * 2);
                try
                {
                    DeviceCapabilities(printer, port, DC_PAPERS, buf, IntPtr.Zero);
                    for (int i = 0; i < n; i++)
                    {
                        // Reads each code as unsigned and keeps only the sizes the code maps;
                        // codes 9 and 10 both become "A4", 1 and 2 both "carta", so duplicates
                        // collapse in the set.
                        int code = System.Runtime.InteropServices.Marshal.ReadInt16(buf, i * 2) & 0xFFFF;
                        if (code == 9 || code == 10) found.Add("A4");
                        else if (code == 8) found.Add("A3");
                        else if (code == 1 || code == 2) found.Add("carta");
                        else if (code == 14) found.Add("oficio");
                    }
                }
                finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buf); }
            }
            int m = DeviceCapabilities(printer, port, DC_PAPERNAMES, IntPtr.Zero, IntPtr.Zero);
            if (m > 0 && m < 1000)
            {
                // Paper names are fixed 64-character Unicode slots, so entry i starts at byte
                // i*128.
                IntPtr buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(m * 64 * 2);
                try
                {
                    DeviceCapabilities(printer, port, DC_PAPERNAMES, buf, IntPtr.Zero);
                    for (int i = 0; i < m; i++)
                    {
                        // The slot may not be fully used, so the text is cut at the first null
                        // character before matching.
                        var nm = (System.Runtime.InteropServices.Marshal.PtrToStringUni(IntPtr.Add(buf, i * 128), 64) ?? string.Empty).Split('\0')[0].ToLowerInvariant();
                        if (nm.Contains("ofício") || nm.Contains("oficio")) found.Add("oficio");
                        if (nm == "a3" || nm.StartsWith("a3 ")) found.Add("A3");
                    }
                }
                finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buf); }
            }
            // Null rather than an empty list, so the heartbeat omits the "papers" field when
            // nothing was recognised.
            return found.Count > 0 ? found.ToList() : null;
        }

        private async Task Heartbeat()
        {
            List<PrinterInfo> ps;
            // The printer query runs on the thread pool so the blocking WMI call does not hold up
            // the loop.
            try { ps = await Task.Run(() => ListPrinters()); }
            catch (Exception e) { App.Log("Não consegui ler as impressoras do Windows: " + e.Message); ps = Printers; }
            Printers = ps;
            try
            {
                var list = ps.Select(p =>
                {
                    var d = new Dictionary<string, object> { { "name", p.Name }, { "online", p.Online }, { "status", p.Status } };
                    if (p.Papers != null) d["papers"] = p.Papers;
                    return d;
                }).ToList();
                await Api(HttpMethod.Post, "/api/agent/heartbeat", new Dictionary<string, object> { { "version", App.Version }, { "printers", list } });
                // Logs only on the change from disconnected to connected, not on every 30-second
                // heartbeat.
                if (!Connected) App.Log("Conectado ao servidor.");
                Connected = true;
                LastError = string.Empty;
            }
            catch (Exception e)
            {
                var f = Friendly(e);
                // Repeats of the same failure text are not logged again, which keeps an offline
                // period to one log line.
                if (f != LastError) App.Log("Sem conexão com o servidor: " + f);
                Connected = false;
                LastError = f;
            }
            Notify();
        }

        private static string Friendly(Exception e)
        {
            // pega a causa real, não a mensagem embrulhada
            while (e.InnerException != null && (e is HttpRequestException || e is AggregateException))
                e = e.InnerException;
            // HttpClient reports its own timeout as a TaskCanceledException.
            if (e is TaskCanceledException) return "o servidor demorou para responder";
            if (e is System.Net.WebException || e is System.Net.Sockets.SocketException) return "sem internet ou servidor fora do ar";
            return e.Message;
        }

        // ---------- fila ----------
        public event Action<string, string> PrintError;

        private async Task Work()
        {
            // No job requests are made until a heartbeat has succeeded.
            if (!Connected) return;
            var job = await Api(HttpMethod.Get, "/api/agent/next", null);
            // The server signals an empty queue with a reply lacking "id".
            if (!job.ContainsKey("id")) return;
            var code = Convert.ToString(job["code"]);
            busy = true;
            try
            {
                string err = null;
                // A unique temp name lets a new job never overwrite an earlier file; the finally
                // below deletes it whether printing worked or not.
                var tmp = Path.Combine(Path.GetTempPath(), "LorsaVia-" + Guid.NewGuid().ToString("N") + ".pdf");
                try
                {
                    var printer = Convert.ToString(job["printer"]);
                    var resp = await http.GetAsync(Url(Convert.ToString(job["file"])));
                    if (!resp.IsSuccessStatusCode) throw new Exception("não consegui baixar o arquivo do pedido (servidor respondeu " + (int)resp.StatusCode + ")");
                    File.WriteAllBytes(tmp, await resp.Content.ReadAsByteArrayAsync());
                    PrintFile(tmp, printer, Convert.ToBoolean(job["color"]), Convert.ToBoolean(job["duplex"]), Convert.ToBoolean(job["landscape"]), Convert.ToString(job["paper"]));
                    PrintedSinceStart++;
                    App.Log("Pedido " + code + " impresso na " + printer + ".");
                }
                catch (Exception e)
                {
                    err = Friendly(e);
                    App.Log("Erro ao imprimir o pedido " + code + ": " + err);
                    var h = PrintError;
                    if (h != null) h(code, err);
                }
                finally { try { File.Delete(tmp); } catch { } }
                // The result is posted for successes and failures alike; if this post fails, the
                // finally still clears busy and Loop logs the error.
                var res = new Dictionary<string, object> { { "id", job["id"] }, { "ok", err == null } };
                if (err != null) res["error"] = err;
                await Api(HttpMethod.Post, "/api/agent/result", res);
            }
            finally
            {
                // Clearing busy here lets a waiting update check proceed.
                busy = false;
                Notify();
            }
        }

        private void PrintFile(string file, string printer, bool color, bool duplex, bool landscape, string paper)
        {
            // Without Windows printing is simulated by a one-second pause.
            if (!App.IsWindows) { Thread.Sleep(1000); return; }
            EnsureSumatra();
            // "A3" and "carta" select those sizes, "oficio" adds no paper setting, and any other
            // value, null or empty included, falls back to A4.
            string ps = paper == "A3" ? "paper=A3" : paper == "carta" ? "paper=letter" : paper == "oficio" ? null : "paper=A4";
            // Landscape duplex flips on the short edge, portrait on the long one. Example:
            // color=false, duplex=true, landscape=true, paper="carta" gives
            // "fit,monochrome,duplexshort,paper=letter".
            var parts = new List<string> { "fit", color ? "color" : "monochrome", duplex ? (landscape ? "duplexshort" : "duplexlong") : "simplex" };
            if (ps != null) parts.Add(ps);
            string settings = string.Join(",", parts);
            // Quotes are stripped from the printer name so it cannot end the quoted argument
            // early.
            var psi = new ProcessStartInfo(App.Sumatra,
                "-print-to \"" + printer.Replace("\"", "") + "\" -print-settings \"" + settings + "\" -silent -exit-on-print \"" + file + "\"")
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            using (var ph = Process.Start(psi))
            {
                // Waits up to 600000 ms (10 minutes); a stuck process is killed and the job
                // reported as failed.
                if (!ph.WaitForExit(600000))
                {
                    try { ph.Kill(); } catch { }
                    throw new Exception("a impressora não respondeu em 10 minutos");
                }
                if (ph.ExitCode != 0) throw new Exception("o Windows não conseguiu imprimir (código " + ph.ExitCode + ")");
            }
        }

        static readonly object sumLock = new object();

        public static void EnsureSumatra()
        {
            // The lock keeps concurrent callers from copying or downloading the tool at the same
            // time.
            lock (sumLock)
            {
                if (File.Exists(App.Sumatra)) return;
                var tool = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "SumatraPDF.exe");
                Directory.CreateDirectory(App.DataDir);
                // A copy shipped beside the executable is preferred, so no download is needed.
                if (File.Exists(tool)) { File.Copy(tool, App.Sumatra, true); return; }
                App.Log("Baixando o SumatraPDF (programa gratuito usado para imprimir)...");
                string lastErr = string.Empty;
                // Tries each release in order; any failure, including a zip without the
                // executable, moves on to the next and keeps its message.
                foreach (var v in new[] { "3.6.1", "3.5.2" })
                {
                    try
                    {
                        var zip = Path.Combine(Path.GetTempPath(), "lorsavia-sumatra.zip");
                        var dir = Path.Combine(Path.GetTempPath(), "lorsavia-sumatra");
                        using (var wc = new System.Net.WebClient())
                            wc.DownloadFile("https://www.sumatrapdfreader.org/dl/rel/" + v + "/SumatraPDF-" + v + "-64.zip", zip);
                        // Clears leftovers from an earlier attempt, since ExtractToDirectory fails
                        // when files already exist.
                        if (Directory.Exists(dir)) Directory.Delete(dir, true);
                        System.IO.Compression.ZipFile.ExtractToDirectory(zip, dir);
                        var found = Directory.GetFiles(dir, "SumatraPDF*.exe").FirstOrDefault();
                        if (found == null) throw new Exception("arquivo baixado sem o programa");
                        File.Copy(found, App.Sumatra, true);
                        try { File.Delete(zip); Directory.Delete(dir, true); } catch { }
                        App.Log("SumatraPDF instalado.");
                        return;
                    }
                    catch (Exception e) { lastErr = e.Message; }
                }
                // Reached only when every download attempt failed; the message carries the last
                // error.
                throw new Exception("não consegui baixar o SumatraPDF (" + lastErr + "). Verifique a internet.");
            }
        }

        // ---------- atualização ----------
        private async Task CheckUpdate()
        {
            // Skips when an update is already under way, so one update runs at a time.
            if (!App.IsWindows || updating) return;
            var r = await Api(HttpMethod.Get, "/api/agent/latest2", null);
            var ver = r.ContainsKey("version") ? Convert.ToString(r["version"]) : null;
            var url = r.ContainsKey("url") ? Convert.ToString(r["url"]) : null;
            // Nothing happens unless the server gives a URL and a version newer than the running
            // one.
            if (string.IsNullOrEmpty(url) || !App.Newer(ver, App.Version)) return;
            // Set before waiting on busy so another check cannot start; it stays true after a
            // successful launch, as the program is expected to exit.
            updating = true;
            try
            {
                while (busy) await Task.Delay(500);
                App.Log("Atualizando o LorsaVia: " + App.Version + " → " + ver);
                var bytes = await http.GetByteArrayAsync(Url(url));
                // Cheap checks before the signature check: at least 100000 bytes and the "MZ"
                // header every Windows executable starts with.
                if (bytes.Length < 100000 || bytes[0] != 'M' || bytes[1] != 'Z') throw new Exception("arquivo de atualização inválido");
                var setup = Path.Combine(Path.GetTempPath(), "LorsaVia-Instalador-" + ver + ".exe");
                File.WriteAllBytes(setup, bytes);
                if (!SignedBySamePublisher(setup)) throw new Exception("o instalador não tem a assinatura digital do LorsaVia");
                // Runs the installer with the silent and update switches, without waiting for it.
                Process.Start(new ProcessStartInfo(setup, "/S /atualizacao") { UseShellExecute = true });
                // Subscribers are expected to close the program so the installer can replace it.
                var h = ExitRequested;
                if (h != null) h();
            }
            catch (Exception e)
            {
                // Reset only on failure, so the next six-hour check can try again.
                updating = false;
                App.Log("Não consegui atualizar agora: " + e.Message);
            }
        }

        public event Action ExitRequested;

        // Authenticode: a assinatura do instalador tem de ser válida no Windows e do mesmo editor que assinou este programa.
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct WinTrustFileInfo { public int cbStruct; public string pcwszFilePath; public IntPtr hFile, pgKnownSubject; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct WinTrustData
        {
            public int cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
            public int dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile;
            public int dwStateAction; public IntPtr hWVTStateData; public string pwszURLReference;
            public int dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
        }

        [System.Runtime.InteropServices.DllImport("wintrust.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

        private static bool SignedBySamePublisher(string file)
        {
            // The file path is marshaled into unmanaged memory because WinTrustData refers to it
            // by pointer.
            var info = new WinTrustFileInfo { cbStruct = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = file };
            IntPtr pInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(info.cbStruct);
            try
            {
                System.Runtime.InteropServices.Marshal.StructureToPtr(info, pInfo, false);
                // WTD_UI_NONE = 2, WTD_CHOICE_FILE = 1; a GUID é WINTRUST_ACTION_GENERIC_VERIFY_V2
                var data = new WinTrustData { cbStruct = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = 2, dwUnionChoice = 1, pFile = pInfo };
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // Any nonzero result means the signature is missing or invalid for Windows.
                if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) return false;
            }
            finally
            {
                // Frees the unmanaged copy of the path string before freeing the block itself.
                System.Runtime.InteropServices.Marshal.DestroyStructure(pInfo, typeof(WinTrustFileInfo));
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pInfo);
            }
            // Compares only the certificate Subject of this program and of the installer; if
            // either file is unsigned, CreateFromSignedFile throws and the update check logs the
            // failure.
            using (var mine = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(System.Windows.Forms.Application.ExecutablePath))
            using (var theirs = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file))
                return mine.Subject == theirs.Subject;
        }
    }
}
