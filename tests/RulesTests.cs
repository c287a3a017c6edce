/*
 * Unit tests for App and Config helpers. They share the data directory and the config file on
 * disk, which is why parallel test runs are disabled for the assembly. The constructor creates the
 * directory before each test writes App.ConfigFile.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorsaVia.Tests {
  public class RulesTests {
    public RulesTests() { Directory.CreateDirectory(App.DataDir); }

    [Fact]
    public void NewerComparesEachSegmentAsANumber() {
      // "2.10.0" is newer because 10 > 9 as numbers, where a string comparison would say the
      // opposite; equal versions are not newer.
      Assert.True(App.Newer("2.10.0", "2.9.9"));
      Assert.False(App.Newer("2.9.9", "2.10.0"));
      Assert.False(App.Newer("2.6.1", "2.6.1"));
    }

    [Fact]
    public void ConfigLoadsOnlyWithServerAndToken() {
      new Config { Server = "http://localhost:3000/lorsavia", Token = "t", Location = "Loja", InstallId = "abc" }.Save();
      var c = Config.Load();
      Assert.Equal("Loja", c.Location);
      Assert.Equal("abc", c.InstallId);
      // Without a token, Load returns null.
      File.WriteAllText(App.ConfigFile, "{\"server\":\"http://localhost:3000/lorsavia\",\"location\":\"Loja\"}");
      Assert.Null(Config.Load());
    }

    [Fact]
    public void ConfigWithoutInstallIdGetsOneWrittenBack() {
      File.WriteAllText(App.ConfigFile, "{\"server\":\"s\",\"token\":\"t\"}");
      // The first Load makes a 20-character id and saves it, so the second Load reads back the
      // same one.
      var id = Config.Load().InstallId;
      Assert.Equal(20, id.Length);
      Assert.Equal(id, Config.Load().InstallId);
    }

    [Fact]
    public void KeepAwakeIsReadOnlyFromAJsonBoolean() {
      // A string "false" is ignored and KeepAwake stays true; only the JSON boolean false turns it
      // off.
      File.WriteAllText(App.ConfigFile, "{\"server\":\"s\",\"token\":\"t\",\"installId\":\"i\",\"keepAwake\":\"false\"}");
      Assert.True(Config.Load().KeepAwake);
      File.WriteAllText(App.ConfigFile, "{\"server\":\"s\",\"token\":\"t\",\"installId\":\"i\",\"keepAwake\":false}");
      Assert.False(Config.Load().KeepAwake);
    }

    [Fact]
    public void LogKeepsTheNewest60Lines() {
      // The 61st entry pushes out the oldest, leaving "linha 61." last; Recent is locked while it
      // is read.
      for (int i = 1; i <= 61; i++) App.Log("linha " + i + ".");
      lock (App.Recent) {
        Assert.Equal(60, App.Recent.Count);
        Assert.DoesNotContain(App.Recent, l => l.EndsWith(" linha 1."));
        Assert.EndsWith(" linha 61.", App.Recent[59]);
      }
    }
  }
}
