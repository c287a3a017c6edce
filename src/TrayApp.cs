/*
 * Runs a Windows tray program that connects this computer to a print service and prints through an
 * Agent. Main allows one instance per session: a named mutex decides which process runs, and a
 * named event lets any later launch ask the running one to show its window. Tray builds the
 * notification icon, shows ActivationForm when Config.Load finds nothing, then starts an Agent.
 * Agent events reach the UI thread through a hidden control. StatusForm reads Tray's Agent and Cfg
 * on each refresh, so a Config must exist before StartAgent runs. A console self-test mode runs an
 * Agent for a few seconds and reports the result as an exit code.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LorsaVia {
  /// <summary>
  /// F returns a new Segoe UI Font on every call. Header and Btn give every window the same dark
  /// band with a gold stripe, and the same flat buttons, where primary ones are gold and bold.
  /// </summary>
  static class UI {
    public static Font F(float size, FontStyle st = FontStyle.Regular) { return new Font("Segoe UI", size, st); }
    public static Panel Header(string subtitle) {
      var h = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = App.Grafite };
      var stripe = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = App.Gold };
      var pb = new PictureBox { Image = App.Logo(), SizeMode = PictureBoxSizeMode.Zoom, Left = 16, Top = 12, Width = 38, Height = 38 };
      var t1 = new Label { Text = "LorsaVia", ForeColor = Color.White, Font = F(15, FontStyle.Bold), Left = 62, Top = 9, AutoSize = true, BackColor = Color.Transparent };
      var t2 = new Label { Text = subtitle, ForeColor = App.Gold, Font = F(9), Left = 64, Top = 37, AutoSize = true, BackColor = Color.Transparent };
      // The stripe docks to the header's bottom edge, while the logo and labels use fixed
      // coordinates, so the 3-pixel gold line sits beneath them inside the 64-pixel height.
      h.Controls.AddRange(new Control[] { stripe, pb, t1, t2 });
      return h;
    }
    /// <summary>
    /// AutoSize with horizontal padding makes the width follow the text; a caller that needs a
    /// fixed width, such as the activation button, turns AutoSize off afterwards.
    /// </summary>
    public static Button Btn(string text, bool primary = false) {
      var b = new Button { Text = text, AutoSize = true, Height = 34, Padding = new Padding(10, 0, 10, 0), Font = F(9.5f, primary ? FontStyle.Bold : FontStyle.Regular), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
      b.FlatAppearance.BorderColor = primary ? App.Gold : Color.FromArgb(200, 200, 200); b.BackColor = primary ? App.Gold : Color.White; b.ForeColor = primary ? App.Grafite : Color.FromArgb(40, 40, 40);
      return b;
    }
  }

  /// <summary>
  /// Modal dialog that trades an activation code for a Config. Tray.RunActivation treats it as a
  /// success only when DialogResult is OK and Result is not null.
  /// </summary>
  class ActivationForm : Form {
    TextBox code;
    Label msg;
    Button go;
    public Config Result;

    public ActivationForm() {
      AutoScaleDimensions = new SizeF(96f, 96f);
      AutoScaleMode = AutoScaleMode.Dpi;
      Text = "LorsaVia - ativar este computador";
      Icon = App.BaseIcon(32);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = true;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(470, 360);
      BackColor = Color.White;
      Font = UI.F(9.5f);
      Controls.Add(UI.Header("Ativar este computador"));

      var txt = new Label { Left = 24, Top = 82, Width = 422, Height = 76, Font = UI.F(10), Text = "Para ligar este computador à sua gráfica:\n1. Abra o painel do LorsaVia › aba Impressoras.\n2. Clique em \"Gerar código de ativação\".\n3. Digite o código abaixo." };

      // Typed text is forced to upper case and capped at 12 characters before Agent.Activate
      // receives it; the form checks nothing else, so an empty box is sent as it stands.
      code = new TextBox {
        Left = 24,
        Top = 168,
        Width = 422,
        Font = UI.F(20, FontStyle.Bold),
        CharacterCasing = CharacterCasing.Upper,
        TextAlign = HorizontalAlignment.Center,
        MaxLength = 12
      };

      go = UI.Btn("Ativar", true);
      go.AutoSize = false;
      go.Left = 24;
      go.Top = 222;
      go.Width = 422;
      go.Height = 40;

      msg = new Label { Left = 24, Top = 270, Width = 422, Height = 44, ForeColor = App.Err, Font = UI.F(9.5f) };
      var link = new LinkLabel { Left = 24, Top = 322, AutoSize = true, Text = "Abrir o painel da gráfica", LinkColor = Color.FromArgb(150, 110, 30) };
      link.LinkClicked += (s, e) => App.OpenUrl("https://painel-grafica.example/lorsavia/painel");

      Controls.AddRange(new Control[] { txt, code, go, msg, link });
      // Pressing Enter in the code box runs the same click handler as the button.
      AcceptButton = go;

      // Both controls are disabled during the await so a second click or an edit cannot start a
      // parallel activation. The await resumes on the UI thread, so the label updates below run
      // there. Save runs before the dialog closes, so a save error lands in the catch and keeps
      // the dialog open.
      go.Click += async (s, e) => {
        go.Enabled = false;
        code.Enabled = false;
        msg.ForeColor = App.Muted;
        msg.Text = "Conectando ao servidor...";
        try {
          Result = await Agent.Activate(code.Text);
          Result.Save();
          DialogResult = DialogResult.OK;
          Close();
        }
        catch (Exception ex) {
          // Whatever exception comes back, its Message is shown as it is; re-enabling and
          // selecting the text lets the user retype at once.
          msg.ForeColor = App.Err;
          msg.Text = ex.Message;
          go.Enabled = true;
          code.Enabled = true;
          code.Focus();
          code.SelectAll();
        }
      };

      // The dialog is opened from the tray context before any other window exists, so it brings
      // itself to the front and focuses the code box when first shown.
      Shown += (s, e) => {
        Activate();
        code.Focus();
      };
    }
  }

  /// <summary>
  /// Status window for a Tray. It keeps no copy of the state: each refresh reads tray.Agent and
  /// tray.Cfg again, and its buttons forward to Tray methods.
  /// </summary>
  class StatusForm : Form {
    readonly Tray tray;
    Label status, info;
    ListView printers;
    TextBox log;
    CheckBox awake;

    public StatusForm(Tray t) {
      AutoScaleDimensions = new SizeF(96f, 96f);
      AutoScaleMode = AutoScaleMode.Dpi;
      tray = t;
      Text = "LorsaVia";
      Icon = App.BaseIcon(32);
      FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(560, 600);
      BackColor = Color.White;
      Font = UI.F(9.5f);
      Controls.Add(UI.Header("Programa da gráfica · versão " + App.Version));

      status = new Label { Left = 20, Top = 78, Width = 520, Height = 30, Font = UI.F(13, FontStyle.Bold) };
      info = new Label { Left = 20, Top = 110, Width = 520, Height = 64, ForeColor = App.Muted };
      var h1 = new Label { Left = 20, Top = 178, AutoSize = true, Text = "Impressoras deste computador", Font = UI.F(10, FontStyle.Bold) };
      printers = new ListView { Left = 20, Top = 202, Width = 520, Height = 128, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
      printers.Columns.Add("Impressora", 340);
      printers.Columns.Add("Situação", 170);
      var hint = new Label { Left = 20, Top = 333, Width = 520, Height = 32, ForeColor = App.Muted, Font = UI.F(8.5f), Text = "Ative no painel (aba Impressoras) as que podem receber pedidos. Deixe este computador ligado e com internet." };
      var h2 = new Label { Left = 20, Top = 368, AutoSize = true, Text = "Últimos acontecimentos", Font = UI.F(10, FontStyle.Bold) };
      log = new TextBox { Left = 20, Top = 392, Width = 520, Height = 110, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(247, 247, 245), Font = new Font("Consolas", 8.5f) };
      awake = new CheckBox { Left = 20, Top = 508, Width = 520, Height = 24, Text = "Não deixar o computador entrar em suspensão enquanto o LorsaVia estiver aberto" };
      // Checked is set before the handler is attached, so the initial value does not trigger a
      // save; later toggles call SetKeepAwake with saving on.
      awake.Checked = tray.Cfg != null && tray.Cfg.KeepAwake;
      awake.CheckedChanged += (s, e) => tray.SetKeepAwake(awake.Checked);

      var flow = new FlowLayoutPanel { Left = 14, Top = 544, Width = 536, Height = 46, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
      var bOpen = UI.Btn("Abrir painel", true);
      bOpen.Click += (s, e) => tray.OpenPanel();
      var bRe = UI.Btn("Reconectar");
      bRe.Click += (s, e) => tray.Restart();
      var bDe = UI.Btn("Desativar este PC");
      bDe.Click += (s, e) => tray.Deactivate();
      var bHide = UI.Btn("Fechar");
      bHide.Click += (s, e) => Hide();
      flow.Controls.AddRange(new Control[] { bOpen, bRe, bDe, bHide });

      Controls.AddRange(new Control[] { status, info, h1, printers, hint, h2, log, awake, flow });

      // Closes the user starts, such as the X button, only hide the form, so the object and the
      // tray stay alive; other close reasons, such as Windows shutting down, go ahead.
      FormClosing += (s, e) => {
        if (e.CloseReason == CloseReason.UserClosing) {
          e.Cancel = true;
          Hide();
          tray.HintStillRunning();
        }
      };
      // LogAdded can be raised on any thread, so RefreshLog is queued onto the form's thread with
      // BeginInvoke. The handle check and the empty catch skip the update when the form has no
      // usable handle.
      App.LogAdded += () => {
        if (IsHandleCreated)
          try { BeginInvoke(new Action(RefreshLog)); } catch { }
      };
      RefreshAll();
    }

    /// <summary>
    /// Does nothing until both Agent and Cfg exist. The status line uses the same order as
    /// Tray.OnChanged: refused key first, then connected, then no error yet (connecting), else the
    /// error text. For example, with Connected false and LastError "timeout", it shows "● Sem
    /// conexão: timeout" in red.
    /// </summary>
    public void RefreshAll() {
      var a = tray.Agent;
      var c = tray.Cfg;
      if (a == null || c == null) return;
      if (a.KeyRefused) {
        status.Text = "● Chave recusada: ative de novo";
        status.ForeColor = App.Err;
      } else if (a.Connected) {
        status.Text = "● Conectado · pronto para imprimir";
        status.ForeColor = App.Ok;
      } else if (string.IsNullOrEmpty(a.LastError)) {
        status.Text = "● Conectando...";
        status.ForeColor = App.Muted;
      } else {
        status.Text = "● Sem conexão: " + a.LastError;
        status.ForeColor = App.Err;
      }
      // Empty Location shows a dash, a server App.IsLocal recognises is labelled as a test, and
      // the printed-count line appears only when the count is above zero.
      info.Text = "Ponto: " + (string.IsNullOrEmpty(c.Location) ? "—" : c.Location) + "\nComputador: " + Environment.MachineName + "\nServidor: " + (App.IsLocal(c.Server) ? "TESTE neste computador (" + c.Server + ")" : c.Server) + (a.PrintedSinceStart > 0 ? "\nImpressos desde que o programa abriu: " + a.PrintedSinceStart : "");
      // The list is rebuilt inside BeginUpdate/EndUpdate so it repaints once; offline printers are
      // red, and an empty printer list gets one muted placeholder row.
      printers.BeginUpdate();
      printers.Items.Clear();
      foreach (var p in a.Printers) {
        var it = new ListViewItem(new[] { p.Name, p.Status });
        it.ForeColor = p.Online ? Color.Black : App.Err;
        printers.Items.Add(it);
      }
      if (a.Printers.Count == 0) printers.Items.Add(new ListViewItem(new[] { "Nenhuma impressora encontrada no Windows", "" }) { ForeColor = App.Muted });
      printers.EndUpdate();
      RefreshLog();
    }

    void RefreshLog() {
      string[] lines;
      // The lock matches the writers of App.Recent, and ToArray finishes the copy before the lock
      // is released. It keeps the last 30 entries, newest first: with 45 entries it skips 15 and
      // shows entries 45 down to 16. With fewer than 30, Math.Max keeps the skip at zero.
      lock (App.Recent) lines = App.Recent.Skip(Math.Max(0, App.Recent.Count - 30)).Reverse().ToArray();
      log.Text = string.Join(Environment.NewLine, lines);
    }
  }

  /// <summary>
  /// ApplicationContext that runs the message loop without a main form. It owns the notification
  /// icon, the current Config and Agent, and the lazily created StatusForm. The hidden control ui
  /// is the UI-thread target for BeginInvoke calls from Agent events and from the watcher thread.
  /// </summary>
  class Tray : ApplicationContext {
    public Config Cfg;
    public Agent Agent;
    readonly NotifyIcon icon;
    StatusForm form;
    readonly Control ui;
    readonly Icon icGray, icGreen, icRed;
    bool hintShown;
    /// <summary>
    /// ES_CONTINUOUS together with ES_SYSTEM_REQUIRED keeps the system from sleeping until a later
    /// call with ES_CONTINUOUS alone clears it.
    /// </summary>
    const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x00000001;

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>
    /// Reading Handle forces the hidden control's window to exist, so BeginInvoke works before any
    /// form does. The icon is made visible before activation so RunActivation's balloon has
    /// somewhere to appear. When there is no Config and activation is cancelled, the process ends
    /// here. After a fresh activation the window is shown whatever showWindow says.
    /// </summary>
    public Tray(bool showWindow) {
      ui = new Control();
      ui.CreateControl();
      _ = ui.Handle;
      icGray = Dot(Color.FromArgb(150, 150, 150));
      icGreen = Dot(Color.FromArgb(46, 184, 92));
      icRed = Dot(Color.FromArgb(220, 60, 50));
      var menu = new ContextMenuStrip();
      var mOpen = new ToolStripMenuItem("Abrir LorsaVia", null, (s, e) => ShowStatus()) { Font = UI.F(9, FontStyle.Bold) };
      menu.Items.Add(mOpen);
      menu.Items.Add("Abrir painel da gráfica", null, (s, e) => OpenPanel());
      menu.Items.Add("Reconectar", null, (s, e) => Restart());
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add("Sair do LorsaVia", null, (s, e) => AskExit());
      icon = new NotifyIcon { Icon = icGray, Text = "LorsaVia", ContextMenuStrip = menu, Visible = true };
      icon.DoubleClick += (s, e) => ShowStatus();
      icon.BalloonTipClicked += (s, e) => ShowStatus();

      CleanupOldAgent();
      Cfg = Config.Load();
      if (Cfg == null) {
        if (!RunActivation()) {
          ExitNow();
          return;
        }
        showWindow = true;
      }
      StartAgent();
      if (showWindow) ShowStatus();
    }

    /// <summary>
    /// Draws the base 32-pixel icon, then a 12-pixel dot in the given colour with a 2-pixel white
    /// ring in the lower-right corner (19 to 31). The constructor builds the three state icons
    /// once, and OnChanged reuses them.
    /// </summary>
    static Icon Dot(Color c) {
      var bmp = new Bitmap(32, 32);
      using (var g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.DrawIcon(App.BaseIcon(32), new Rectangle(0, 0, 32, 32));
        using (var brush = new SolidBrush(c))
          g.FillEllipse(brush, 19, 19, 12, 12);
        using (var pen = new Pen(Color.White, 2f))
          g.DrawEllipse(pen, 19, 19, 12, 12);
      }
      return Icon.FromHandle(bmp.GetHicon());
    }

    /// <summary>
    /// Replaces Cfg with the dialog's saved result only on success; the balloon confirms the
    /// activation from the tray.
    /// </summary>
    bool RunActivation() {
      using (var f = new ActivationForm()) {
        if (f.ShowDialog() != DialogResult.OK || f.Result == null) return false;
        Cfg = f.Result;
        App.Log("Computador ativado no ponto \"" + Cfg.Location + "\".");
        icon.ShowBalloonTip(6000, "LorsaVia ativado!", "Pronto. O LorsaVia fica aqui, perto do relógio, imprimindo os pedidos pagos. Ative as impressoras no painel.", ToolTipIcon.Info);
        return true;
      }
    }

    /// <summary>
    /// Stops any previous agent before replacing it. Every handler goes through ui.BeginInvoke, so
    /// icon and form updates run on the UI thread whichever thread raises the event. Keep-awake is
    /// applied without saving because the value came from Cfg. The autostart entry is written on
    /// every start, and the final OnChanged brings the icon in line with the new agent.
    /// </summary>
    void StartAgent() {
      if (Agent != null) Agent.Stop();
      Agent = new Agent(Cfg);
      Agent.Changed += () => ui.BeginInvoke(new Action(OnChanged));
      Agent.PrintError += (code, err) => ui.BeginInvoke(new Action(() => icon.ShowBalloonTip(8000, "Erro ao imprimir o pedido " + code, err + " · Veja no painel para reimprimir ou devolver.", ToolTipIcon.Error)));
      Agent.ExitRequested += () => ui.BeginInvoke(new Action(ExitNow));
      Agent.Start();
      SetKeepAwake(Cfg.KeepAwake, false);
      EnsureAutostart();
      OnChanged();
    }

    /// <summary>
    /// Starts empty so the first OnChanged records the state without showing a balloon.
    /// </summary>
    string lastState = "";
    void OnChanged() {
      // The order of checks is the same as in StatusForm.RefreshAll, so icon and window always
      // agree on "key", "ok", "wait" or "err".
      string st = Agent.KeyRefused ? "key" : (Agent.Connected ? "ok" : (string.IsNullOrEmpty(Agent.LastError) ? "wait" : "err"));
      icon.Icon = st == "ok" ? icGreen : (st == "wait" ? icGray : icRed);
      var tip = st == "ok" ? "LorsaVia · conectado" : st == "wait" ? "LorsaVia · conectando..." : st == "key" ? "LorsaVia · ative de novo" : "LorsaVia · sem conexão";
      // Keeps the tooltip text within 63 characters before it is assigned to NotifyIcon.Text.
      icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
      // Shows a warning only on a change into "err" or "key" after the first call: ok to err shows
      // it, err to err and the first err do not.
      if (st != lastState && lastState != "")
        if (st == "err" || st == "key")
          icon.ShowBalloonTip(6000, "LorsaVia sem conexão", st == "key" ? "A chave deste computador foi recusada. Abra o LorsaVia e ative de novo." : "Verifique a internet deste computador. Enquanto isso, os clientes não conseguem imprimir.", ToolTipIcon.Warning);
      lastState = st;
      if (form != null && !form.IsDisposed && form.Visible) form.RefreshAll();
    }

    /// <summary>
    /// With a refused key, opening the window instead starts deactivation without asking, which
    /// leads straight to a new activation dialog. A disposed form is replaced, and the rest
    /// restores and raises the window.
    /// </summary>
    public void ShowStatus() {
      if (Agent != null && Agent.KeyRefused) { Deactivate(true); return; }
      if (form == null || form.IsDisposed) form = new StatusForm(this);
      form.RefreshAll();
      form.Show();
      form.WindowState = FormWindowState.Normal;
      form.Activate();
      form.BringToFront();
    }

    /// <summary>
    /// Called by Main's watcher thread, which must not touch forms itself.
    /// </summary>
    public void ShowStatusFromOtherThread() {
      ui.BeginInvoke(new Action(ShowStatus));
    }

    public void HintStillRunning() {
      if (hintShown) return;
      hintShown = true;
      icon.ShowBalloonTip(5000, "O LorsaVia continua funcionando", "Ele fica aqui perto do relógio. Para abrir de novo, dê dois cliques no ícone.", ToolTipIcon.Info);
    }

    public void OpenPanel() {
      // Falls back to the default host when there is no Config. Trailing slashes are trimmed so a
      // server saved as "host/" still yields a single slash before "painel".
      App.OpenUrl((Cfg != null ? Cfg.Server : "https://painel-grafica.example/lorsavia").TrimEnd('/') + "/painel");
    }

    /// <summary>
    /// Calls Start on the same Agent rather than StartAgent, so the object and its handlers stay;
    /// it does nothing before an agent exists.
    /// </summary>
    public void Restart() {
      if (Agent != null) {
        App.Log("Reconectando...");
        Agent.Start();
        OnChanged();
      }
    }

    /// <summary>
    /// refused skips the confirmation. The steps are: stop the agent, delete the saved Config, hide
    /// the window, run activation. Cancelling activation exits the program; success starts a new
    /// agent and shows the window.
    /// </summary>
    public void Deactivate(bool refused = false) {
      if (!refused && MessageBox.Show("Desativar este computador? Ele deixa de imprimir os pedidos até ser ativado de novo com um código do painel.", "LorsaVia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      if (Agent != null) Agent.Stop();
      Config.Delete();
      if (form != null) form.Hide();
      if (!RunActivation()) { ExitNow(); return; }
      StartAgent();
      ShowStatus();
    }

    /// <summary>
    /// Only Windows gets the power call, and any failure is ignored. StartAgent passes save false;
    /// otherwise the choice is written to Cfg, and a failed Save is ignored, so the setting may not
    /// persist.
    /// </summary>
    public void SetKeepAwake(bool on, bool save = true) {
      if (App.IsWindows) {
        try { SetThreadExecutionState(on ? (ES_CONTINUOUS | ES_SYSTEM_REQUIRED) : ES_CONTINUOUS); } catch { }
      }
      if (save && Cfg != null) {
        Cfg.KeepAwake = on;
        try { Cfg.Save(); } catch { }
      }
    }

    /// <summary>
    /// Writes a per-user Run entry with --bandeja, so a start at logon stays in the tray (Main
    /// passes showWindow false for that flag). Rewriting it on every start keeps the path current
    /// if the executable moves.
    /// </summary>
    static void EnsureAutostart() {
      if (!App.IsWindows) return;
      try {
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
          k.SetValue("LorsaVia", "\"" + Application.ExecutablePath + "\" --bandeja");
      } catch { }
    }

    /// <summary>
    /// Ends any processes named LorsaVia-Agente, then deletes the listed startup shortcut and files
    /// in App.DataDir. Each item has its own try, so one failure does not stop the others.
    /// </summary>
    static void CleanupOldAgent() {
      if (!App.IsWindows) return;
      try {
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("LorsaVia-Agente"))
          try { p.Kill(); } catch { }
      } catch { }
      try {
        var start = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        var lnk = Path.Combine(start, "LorsaVia Agente.lnk");
        if (File.Exists(lnk)) File.Delete(lnk);
        foreach (var f in new[] { "LorsaVia-Agente.exe", "iniciar-oculto.vbs", "agente.pid" }) {
          var p = Path.Combine(App.DataDir, f);
          if (File.Exists(p)) try { File.Delete(p); } catch { }
        }
      } catch { }
    }

    void AskExit() {
      // Button2 (No) is the default, so pressing Enter does not exit.
      if (MessageBox.Show("Se você sair, os pedidos pagos NÃO serão impressos até o LorsaVia abrir de novo.\n\nSair mesmo assim?", "LorsaVia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
        ExitNow();
    }

    /// <summary>
    /// Hiding and disposing the icon keeps it from lingering in the notification area. ExitThread
    /// ends the ApplicationContext loop, and Environment.Exit ends the process, including the
    /// watcher thread; it works from inside the constructor, before Application.Run.
    /// </summary>
    public void ExitNow() {
      if (Agent != null) Agent.Stop();
      icon.Visible = false;
      icon.Dispose();
      ExitThread();
      Environment.Exit(0);
    }
  }

  static class Program {
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [STAThread]
    static int Main(string[] args) {
      // If the runtime rejects TLS 1.3, the catch falls back to TLS 1.2 alone.
      try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13; } catch { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
      // The self-test runs before the mutex, so it can run alongside a tray instance.
      if (args.Contains("--autoteste")) return SelfTest(args);
      bool created;
      // The Local\ prefix makes the mutex per session, and it is owned by the first process from
      // creation. A later launch finds created false, sets the event so the running instance shows
      // its window, and returns 0. The auto-reset event releases one wait per Set.
      using (var mutex = new Mutex(true, @"Local\LorsaVia-Agente-v2", out created)) {
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LorsaVia-Mostrar", out _);
        if (!created) {
          show.Set();
          return 0;
        }
        if (App.IsWindows) {
          try { SetProcessDPIAware(); } catch { }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Exceptions on the UI thread are logged and the loop keeps running; an unhandled
        // exception on another thread is logged as well.
        Application.ThreadException += (s, e) => App.Log("Erro inesperado: " + e.Exception.Message);
        AppDomain.CurrentDomain.UnhandledException += (s, e) => App.Log("Erro grave: " + e.ExceptionObject);
        // The window opens unless the --bandeja flag from the autostart entry is present.
        var tray = new Tray(!args.Contains("--bandeja"));
        // A background thread, so it never keeps the process alive; each signal from a later
        // launch shows the status window once.
        var watcher = new Thread(() => {
          while (true) {
            show.WaitOne();
            try { tray.ShowStatusFromOtherThread(); } catch { }
          }
        }) { IsBackground = true };
        watcher.Start();
        Application.Run(tray);
        // Keeps the mutex reachable, and so held, until the message loop returns.
        GC.KeepAlive(mutex);
      }
      return 0;
    }

    /// <summary>
    /// Console check with two modes: given a server URL and a code, it activates and builds a
    /// Config in memory without saving it; otherwise it loads the saved one. It then runs an Agent
    /// for the number of seconds in the third argument (default 12). For example, rest [server,
    /// code, 30] waits 30 s. Exit codes: 0 connected, 1 activation failed or no config, 2 not
    /// connected, 3 any exception, including a bad number.
    /// </summary>
    static int SelfTest(string[] args) {
      try {
        var rest = args.Where(x => x != "--autoteste").ToArray();
        Config cfg;
        if (rest.Length >= 2 && rest[0].StartsWith("http")) {
          var server = rest[0];
          var code = rest[1];
          using (var http = new HttpClient()) {
            // The JSON body is built by joining strings, and .Result blocks until the response
            // arrives, which suits this console path.
            var resp = http.PostAsync(server + "/api/agent/activate", new StringContent("{\"code\":\"" + code + "\"}", System.Text.Encoding.UTF8, "application/json")).Result;
            var json = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(resp.Content.ReadAsStringAsync().Result);
            // With no "token" in the reply, the "error" value is printed; if that key is missing
            // too, the lookup throws and the catch returns 3.
            if (!json.ContainsKey("token")) {
              Console.WriteLine("ativação falhou: " + json["error"]);
              return 1;
            }
            cfg = new Config {
              Server = server,
              Token = Convert.ToString(json["token"]),
              Location = Convert.ToString(json["location"]),
              InstallId = Config.NewId()
            };
          }
        }
        else {
          cfg = Config.Load();
          if (cfg == null) {
            Console.WriteLine("sem config");
            return 1;
          }
        }
        Console.WriteLine("ativado no ponto: " + cfg.Location);
        // Prints each new log entry to the console, reading the last one under the same lock the
        // writers use.
        App.LogAdded += () => {
          lock (App.Recent) Console.WriteLine(App.Recent.Last());
        };
        var a = new Agent(cfg);
        a.Start();
        Thread.Sleep(rest.Length >= 3 ? int.Parse(rest[2]) * 1000 : 12000);
        Console.WriteLine("conectado=" + a.Connected + " impressoras=" + a.Printers.Count + " impressos=" + a.PrintedSinceStart);
        a.Stop();
        return a.Connected ? 0 : 2;
      }
      catch (Exception ex) {
        Console.WriteLine("ERRO: " + ex);
        return 3;
      }
    }
  }
}
