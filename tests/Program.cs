using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built program as its users do, with an empty data folder of its own, and reads what it
/// prints.
/// </summary>
sealed class App : IDisposable {
  internal static readonly string Built = AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/src/bin/");
  internal readonly string Data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
  internal Process Process;

  internal App Start(string folder = null) {
    ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder ?? Built, "PLATESPEC.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
    start.EnvironmentVariables["XDG_DATA_HOME"] = Data;
    start.EnvironmentVariables["MONO_PATH"] = folder ?? Built;
    Process = Process.Start(start);
    return this;
  }

  internal string Ask(string request) {
    Process.StandardInput.WriteLine(request);
    Process.StandardInput.Flush();
    Task<string> reply = Process.StandardOutput.ReadLineAsync();
    Assert.True(reply.Wait(60000), "no answer to " + request);
    return reply.Result;
  }

  public void Dispose() {
    try { Process.StandardInput.Close(); Process.WaitForExit(10000); } catch (Exception) { }
    try { if (!Process.HasExited) Process.Kill(); } catch (Exception) { }
  }
}

public class LicenceJobs {
  const string Required = "{\"error\":\"A valid RENBELIA licence is required for printing or artwork export. Open Activation in the software.\"}";

  [Fact]
  public void StatusIsNotActivated() {
    using (App app = new App().Start()) Assert.Equal("{\"allowed\":false,\"reason\":\"not_activated\",\"testMode\":false}", app.Ask("{\"action\":\"status\"}"));
  }

  [Fact]
  public void OutputNeedsTheLicenceBeforeItsContent() {
    using (App app = new App().Start()) {
      Assert.Equal(Required, app.Ask("{\"action\":\"authorise\"}"));
      Assert.Equal(Required, app.Ask("{\"action\":\"export\",\"content\":\"<svg ...>\"}"));
      Assert.Equal("{\"error\":\"invalid_request\"}", app.Ask("{\"action\":\"print\"}"));
    }
  }
}
