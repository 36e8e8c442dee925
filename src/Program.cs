using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// The start: "--apply-update" runs the update helper; otherwise the app answers one JSON request a
/// line from standard input, and closes when the update helper signals it.
/// </summary>
static class Program {
  [STAThread]
  static void Main(string[] args) {
    if (args.Length == 1 && args[0] == "--apply-update") { WindowsUpdate.Apply(); return; }
    JavaScriptSerializer json = new JavaScriptSerializer();
    using (EventWaitHandle shutdown = new EventWaitHandle(false, EventResetMode.ManualReset, WindowsUpdate.ShutdownName(AppDomain.CurrentDomain.BaseDirectory))) {
      new Thread(() => { shutdown.WaitOne(); Environment.Exit(0); }) { IsBackground = true }.Start();
      string line;
      while ((line = Console.ReadLine()) != null) {
        try {
          string action = json.Deserialize<Dictionary<string, object>>(line).TryGetValue("action", out object value) ? value as string : null;
          if (action == "check" || action == "prepare" || action == "install") WindowsUpdate.Run(line);
          else WindowsLicence.Run(line);
        } catch (Exception error) {
          Console.WriteLine(json.Serialize(new { error = error.Message }));
        }
      }
    }
  }
}
