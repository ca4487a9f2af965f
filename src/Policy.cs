/*
 * Holds the rules the window applies to addresses, download names and desk messages. Every address
 * check parses with Uri.TryCreate, so null, empty and relative text fail instead of throwing.
 * Trust means HTTPS to one exact host on the default port. Message builds on DeskSource and the
 * Field and Whole readers, and accepts a state only from the desk page being shown.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace WasmsAgent {
  internal static class Policy {
    private static Uri Parse(string uri) { Uri value; return Uri.TryCreate(uri, UriKind.Absolute, out value) ? value : null; }
    internal static bool Trusted(string uri) { var value = Parse(uri); return value != null && value.Scheme == Uri.UriSchemeHttps && value.Host == "agent-portal.example" && value.IsDefaultPort; }
    /// <summary>
    /// Trusted runs first, so new Uri cannot throw here, and the query is ignored, so any lang
    /// value matches.
    /// </summary>
    internal static bool DeskSource(string uri) { return Trusted(uri) && new Uri(uri).AbsolutePath == "/inbox/desktop"; }
    internal static bool External(string uri) { var value = Parse(uri); return value != null && (value.Scheme == Uri.UriSchemeHttp || value.Scheme == Uri.UriSchemeHttps); }
    internal static string FileName(string path) {
      // Keeps the text after the last slash or backslash. For "C:\folder\.." that is "..", which
      // Trim turns into "", so the result is "attachment".
      string name = path == null ? "" : path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
      var chars = name.ToCharArray();
      for (int i = 0; i < chars.Length; i++) if (chars[i] < ' ' || "<>:\"|?*".IndexOf(chars[i]) >= 0) chars[i] = '_';
      name = new string(chars).Trim(' ', '.');
      return name == "" ? "attachment" : name;
    }
    internal static bool ReturnToDesk(string source, bool afterSignIn, bool portalRequested, bool signedOut) {
      if (!afterSignIn || portalRequested || signedOut || !Trusted(source)) return false;
      // After sign-in, only a trusted page other than the sign-in page and the desk (for example
      // /dashboard) sends the window back to the desk.
      string path = new Uri(source).AbsolutePath; return path != "/dashboard/auth" && path != "/inbox/desktop";
    }
    internal static bool Message(string source, string current, string message, out DeskState state) {
      state = null;
      // The check against current drops messages from a desk page that is no longer the one shown.
      if (!DeskSource(source) || source != current) return false;
      try {
        var value = new JavaScriptSerializer().DeserializeObject(message) as Dictionary<string, object>;
        long unread, assigned, activity;
        if (value == null || !"wasms.agent.state".Equals(Field(value, "type")) || !(Field(value, "connected") is bool) || !(Field(value, "role") is string) || !(Field(value, "availability") is string)
          || !Whole(value, "unread", int.MaxValue, out unread) || !Whole(value, "assigned", int.MaxValue, out assigned) || !Whole(value, "activity", long.MaxValue, out activity)) return false;
        state = new DeskState { Connected = (bool)value["connected"], Role = (string)value["role"], Availability = (string)value["availability"], Unread = (int)unread, Assigned = (int)assigned, Activity = activity };
        return true;
      } catch (Exception) { return false; }
    }
    private static object Field(Dictionary<string, object> value, string key) { object field; return value.TryGetValue(key, out field) ? field : null; }
    private static bool Whole(Dictionary<string, object> value, string key, long max, out long number) {
      // JavaScriptSerializer yields int or long for whole numbers, so fractions and strings become
      // -1 and fail the range check.
      object field = Field(value, key); number = field is int || field is long ? Convert.ToInt64(field) : -1;
      return number >= 0 && number <= max;
    }
  }
}
