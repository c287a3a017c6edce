/*
 * Tests run the agent end to end against a StandIn server process. Each test starts its own
 * server, activates with a freshly issued code, runs an Agent, and polls the server's /painel view
 * until the expected state appears. Activated sets the server address for the agent before calling
 * Agent.Activate, so tests call it before building an Agent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace LorsaVia.Tests {
  public class AgentTests {
    /// <summary>
    /// The environment variable is process-wide and set just before activation; the test then
    /// checks that the returned Config.Server equals this URL.
    /// </summary>
    static Config Activated(StandIn s) {
      Environment.SetEnvironmentVariable("LORSAVIA_SERVER", s.Url);
      return Agent.Activate(s.NewCode()).Result;
    }

    /// <summary>
    /// Single throws if the id is absent or appears twice; the cast assumes the JSON number
    /// deserializes as int.
    /// </summary>
    static Dictionary<string, object> Order(StandIn s, int id) {
      return ((ArrayList)s.Call("/painel")["orders"]).Cast<Dictionary<string, object>>().Single(o => (int)o["id"] == id);
    }

    [Fact]
    public void ActivateReturnsConfigForAnIssuedCodeAndRefusesOthers() {
      using (var s = new StandIn()) {
        var c = Activated(s);
        Assert.Equal(s.Url, c.Server);
        Assert.Equal("Loja Centro", c.Location);
        Assert.False(string.IsNullOrEmpty(c.Token));
        // Activate returns a task, so Wait wraps its failure in AggregateException and the message
        // is read from the inner exception; "XXXXXX" was never issued by the server.
        var wrong = Assert.Throws<AggregateException>(() => Agent.Activate("XXXXXX").Wait()).InnerException;
        Assert.Equal("Código inválido ou já usado.", wrong.Message);
      }
      var down = Assert.Throws<AggregateException>(() => Agent.Activate("XXXXXX").Wait()).InnerException;
      Assert.StartsWith("Não consegui falar com o servidor", down.Message);
    }

    [Fact]
    public void AgentConnectsWithItsPrintersUntilTheKeyIsRevoked() {
      using (var s = new StandIn()) {
        var a = new Agent(Activated(s));
        a.Start();
        // Wait returns silently on timeout, so the assertion that follows is what reports a
        // failure to connect.
        StandIn.Wait(() => a.Connected);
        Assert.True(a.Connected);
        var pc = (Dictionary<string, object>)((ArrayList)s.Call("/painel")["computers"])[0];
        Assert.Equal("Impressora Simulada P&B", ((Dictionary<string, object>)((ArrayList)pc["printers"])[0])["name"]);
        // Revoking the key on the server is what this test expects the agent to notice as
        // KeepRefused; Stop runs before Connected is checked to be false.
        s.Call("/api/panel/revoke", new { });
        StandIn.Wait(() => a.KeyRefused);
        a.Stop();
        Assert.True(a.KeyRefused);
        Assert.False(a.Connected);
      }
    }

    [Fact]
    public void SelfTestActivatesAndConnects() {
      using (var s = new StandIn()) {
        // Runs the built assembly under mono in --autoteste mode, passing the server URL, a new
        // code and 3; success means exit code 0 and "conectado=True" in the output.
        var psi = new ProcessStartInfo("mono", "\"" + typeof(Agent).Assembly.Location + "\" --autoteste " + s.Url + " " + s.NewCode() + " 3") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi)) {
          // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
          var output = p.StandardOutput.ReadToEnd();
          p.WaitForExit();
          Assert.Equal(0, p.ExitCode);
          Assert.Contains("conectado=True", output);
        }
      }
    }

    [Fact]
    public void QueuedOrderIsPrintedAndReported() {
      using (var s = new StandIn()) {
        var pdf = Path.GetTempFileName();
        File.WriteAllText(pdf, "%PDF-1.4 pedido");
        // The order is queued before the agent starts, with a temp file holding minimal PDF text.
        var id = (int)s.Call("/api/panel/order", new { code = "A1", printer = "Impressora Simulada P&B", pdf, color = false, duplex = true, landscape = false, paper = "A4" })["id"];
        var a = new Agent(Activated(s));
        a.Start();
        StandIn.Wait(() => (string)Order(s, id)["state"] == "impresso");
        a.Stop();
        Assert.Equal("impresso", Order(s, id)["state"]);
        Assert.Equal(1, a.PrintedSinceStart);
      }
    }

    [Fact]
    public void OrderWhosePdfIsGoneRaisesPrintErrorAndIsReportedFailed() {
      using (var s = new StandIn()) {
        // The PDF path does not exist, so the order must end as "falhou", PrintError must receive
        // its code, and nothing counts as printed.
        var id = (int)s.Call("/api/panel/order", new { code = "B2", printer = "Impressora Simulada P&B", pdf = "/nao/existe.pdf" })["id"];
        var a = new Agent(Activated(s));
        string failed = null;
        a.PrintError += (code, err) => failed = code;
        a.Start();
        StandIn.Wait(() => (string)Order(s, id)["state"] == "falhou");
        a.Stop();
        Assert.Equal("B2", failed);
        Assert.False(string.IsNullOrEmpty((string)Order(s, id)["error"]));
        Assert.Equal(0, a.PrintedSinceStart);
      }
    }
  }
}
