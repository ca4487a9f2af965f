/*
 * Starts the agent: Main passes a smoke flag and report path to AgentApplication.Run, and the
 * helpers give the per-user data folder, read embedded resources and refuse linked profile
 * folders.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace WasmsAgent {
  internal static class Bootstrap {
    internal static string DataRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrataRen", "WASMSAgent"); } }
    [STAThread] internal static int Main(string[] args) {
      Application.EnableVisualStyles();
      // Smoke mode needs the flag and a report path, so a lone "--smoke" starts normally.
      bool smoke = args.Length > 1 && args[0] == "--smoke";
      return AgentApplication.Run(smoke, smoke ? Path.GetFullPath(args[1]) : null);
    }
    internal static byte[] Resource(string name) {
      using (var stream = typeof(Bootstrap).Assembly.GetManifestResourceStream(name)) using (var bytes = new MemoryStream()) { stream.CopyTo(bytes); return bytes.ToArray(); }
    }
    internal static void RejectReparsePoints(string folder) {
      // Checks the folder and each existing ancestor, so a link anywhere above it throws.
      for (var directory = new DirectoryInfo(folder); directory != null; directory = directory.Parent)
        if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException(directory.FullName + " is a link; the profile must not be redirected");
    }
  }
}
