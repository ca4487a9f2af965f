/*
 * Allows one agent per Windows user by holding a named mutex, then runs the agent window; smoke
 * mode skips the already-running check.
 */
using System;
using System.Windows.Forms;

namespace WasmsAgent
{
    static class AgentApplication
    {
        internal static int Run(bool smoke, string report)
        {
            bool created;
            // The Local prefix scopes the name to the current session, and created comes back
            // false when another process already made it.
            using (var mutex = new System.Threading.Mutex(true,
                @"Local\BrataRen.WASMSAgent." + Environment.UserName, out created))
            {
                if (!created && !smoke)
                {
                    MessageBox.Show("WASMS Agent is already running. Open it from the Windows tray.",
                        "WASMS Agent");
                    return 0;
                }
                // The mutex stays held until the window closes and Application.Run returns.
                using (var window = new AgentWindow(smoke, report))
                    Application.Run(window);
                return 0;
            }
        }
    }
}
