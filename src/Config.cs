/*
 * Stores the agent's settings as a flat JSON object in the data folder's config file. Load returns
 * null when the file is missing or unreadable, or when it lacks a server or token, so a caller can
 * treat null as "not configured". Save rewrites every field, and Delete removes the file.
 * PrinterInfo is a plain holder of printer fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace LorsaVia {
class Config {
    public string Server, Token, Location, InstallId;
    public bool KeepAwake = true;

    public static Config Load() {
        try {
            if (!File.Exists(App.ConfigFile)) return null;
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(App.ConfigFile, Encoding.UTF8));
            // Gives null for an absent key or a JSON null, and otherwise the value's ToString, so
            // a number stored there comes back as text.
            Func<string, string> G = k => (d.ContainsKey(k) && d[k] != null ? d[k].ToString() : null);
            var c = new Config { Server = G("server"), Token = G("token"), Location = G("location"), InstallId = G("installId") };
            // Applied only when the JSON value is a real boolean, so any other type keeps the
            // default of true.
            if (d.ContainsKey("keepAwake") && d["keepAwake"] is bool) c.KeepAwake = (bool)d["keepAwake"];
            if (String.IsNullOrEmpty(c.Server) || String.IsNullOrEmpty(c.Token)) return null;
            // An older file lacking an install id gets one generated and written back on load; a
            // failed write keeps the loaded settings.
            if (String.IsNullOrEmpty(c.InstallId)) { c.InstallId = NewId(); try { c.Save(); } catch { } }
            return c;
        } catch { return null; }
    }
    /// <summary>
    /// The GUID gives 32 hex digits with no hyphens, and only the first 20 are kept.
    /// </summary>
    public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 20); }
    public void Save() {
        Directory.CreateDirectory(App.DataDir);
        var d = new Dictionary<string, object> {
            { "server", Server }, { "token", Token }, { "location", Location }, { "installId", InstallId }, { "keepAwake", KeepAwake }
        };
        // A UTF8Encoding built with false writes the file without a byte-order mark.
        File.WriteAllText(App.ConfigFile, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
    }
    public static void Delete() { try { File.Delete(App.ConfigFile); } catch { } }
}

class PrinterInfo { public string Name, Status; public bool Online; public List<string> Papers; }
}
