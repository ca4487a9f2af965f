// Stand-in for the agent portal at https://agent-portal.example, which this machine can't reach.
// Only that host is served; its session is a file in the WebView2 profile folder. The desk page,
// /inbox/desktop, answers poll and availability messages from the JSON file that the setting
// WASMS_PORTAL_DESK (an environment variable) names; without it the desk doesn't answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
  internal static class Portal {
    private const string Home = "https://agent-portal.example";
    private static string Session(string folder) { return Path.Combine(folder, "portal-session"); }
    internal static void SignIn(string folder) { File.WriteAllText(Session(folder), DateTime.UtcNow.ToString("o")); }
    // The address that ends up shown after redirects, or null when the host can't be reached.
    internal static string Load(string folder, string address) {
      Uri uri;
      if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "agent-portal.example" || !uri.IsDefaultPort) return null;
      if (uri.AbsolutePath == "/requests/index/logout") File.Delete(Session(folder));
      bool signedIn = File.Exists(Session(folder));
      if (!signedIn && uri.AbsolutePath != "/dashboard/auth") return Home + "/dashboard/auth";
      return signedIn && uri.AbsolutePath == "/dashboard/auth" ? Home + "/dashboard" : uri.AbsoluteUri;
    }
    // The desk page's state message in answer to a message posted to page, or null for no answer.
    internal static string Answer(string page, string message) {
      string desk = Environment.GetEnvironmentVariable("WASMS_PORTAL_DESK");
      if (string.IsNullOrEmpty(desk) || new Uri(page).AbsolutePath != "/inbox/desktop") return null;
      try {
        var json = new JavaScriptSerializer();
        var request = (Dictionary<string, object>)json.DeserializeObject(message);
        var state = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(desk));
        object type; request.TryGetValue("type", out type);
        if ("wasms.agent.availability".Equals(type)) { state["availability"] = request["value"]; File.WriteAllText(desk, json.Serialize(state)); }
        else if (!"wasms.agent.poll".Equals(type)) return null;
        state["type"] = "wasms.agent.state";
        return json.Serialize(state);
      } catch (Exception) { return null; }
    }
  }
}
