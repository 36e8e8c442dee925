using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built program as its users do, with an empty data folder of its own, and reads what it
/// prints.
/// </summary>
sealed class App : IDisposable {
  /// <summary>
  /// This is the exact status line printed by a program with no stored licence. Tests compare whole
  /// lines, so key order and spacing matter.
  /// </summary>
  internal const string NotActivated = "{\"allowed\":false,\"reason\":\"not_activated\",\"testMode\":false}";
  /// <summary>
  /// The path goes four levels up from tests/bin/Debug/net48/ (to tests/bin/Debug, tests/bin,
  /// tests, then the root), which is the repository root.
  /// </summary>
  internal static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
  /// <summary>
  /// The output folder of the same configuration under src, for example
  /// /repo/tests/bin/Debug/net48/ becomes /repo/src/bin/Debug/net48/.
  /// </summary>
  internal static readonly string Built = AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/src/bin/");
  /// <summary>
  /// Each App gets a new random folder, and Start points XDG_DATA_HOME at it. Mono's local
  /// application data then lands here, so each test begins with no licence and no downloads.
  /// </summary>
  internal readonly string Data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
  internal Process Process;

  /// <summary>
  /// folder defaults to the build output, while an installed copy passes its own folder. Calling
  /// Start again after Dispose keeps the same Data folder, so a second run sees what the first one
  /// stored.
  /// </summary>
  internal App Start(string folder = null) {
    ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder ?? Built, "PLATESPEC.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
    start.EnvironmentVariables["XDG_DATA_HOME"] = Data;
    start.EnvironmentVariables["MONO_PATH"] = folder ?? Built;
    Process = Process.Start(start);
    return this;
  }

  /// <summary>
  /// The reply line is read only after the request is written. The 60-second wait turns a hung
  /// program into a failed assertion instead of a stuck test run.
  /// </summary>
  internal string Ask(string request) {
    Process.StandardInput.WriteLine(request);
    Process.StandardInput.Flush();
    Task<string> reply = Process.StandardOutput.ReadLineAsync();
    Assert.True(reply.Wait(60000), "no answer to " + request);
    return reply.Result;
  }

  public void Dispose() {
    // Closing standard input ends the program's ReadLine loop, so it can exit on its own. It is
    // killed only if it is still running after 10 seconds.
    try { Process.StandardInput.Close(); Process.WaitForExit(10000); } catch (Exception) { }
    try { if (!Process.HasExited) Process.Kill(); } catch (Exception) { }
  }

  /// <summary>
  /// A header.claims.signature token signed ES256 (r||s) with the stand-in service's manifest key.
  /// </summary>
  internal static string Sign(string header, string claims) {
    string body = B64(Encoding.UTF8.GetBytes(header)) + "." + B64(Encoding.UTF8.GetBytes(claims));
    string pem = File.ReadAllText(Path.Combine(Repo, "stubs/service/manifest-key.pem"));
    ECDsaSigner signer = new ECDsaSigner();
    // The PEM body is base64 of the key's DER encoding, which PrivateKeyFactory reads once the
    // dashed header and footer lines are dropped.
    signer.Init(true, PrivateKeyFactory.CreateKey(Convert.FromBase64String(string.Concat(pem.Split('\n').Where(line => !line.StartsWith("-----"))))));
    BigInteger[] rs = signer.GenerateSignature(DigestUtilities.CalculateDigest("SHA-256", Encoding.UTF8.GetBytes(body)));
    // r and s are each padded to 32 bytes, which gives the 64-byte r||s form.
    return body + "." + B64(Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1])));
  }

  /// <summary>
  /// This is base64url without padding. For example, the bytes 0xFB 0xFF become "+/8=" and then
  /// "-_8".
  /// </summary>
  internal static string B64(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
}

/// <summary>
/// The stand-in vendor's service, publishing the given release or, with none, no release.
/// </summary>
sealed class Service : IDisposable {
  internal static readonly string Installer = Path.Combine(App.Repo, "stubs/installer/bin/Debug/net48/PLATESPEC-Setup.exe");
  readonly Process process;

  internal Service(string release = null) {
    // Without a release, no --release argument is passed, so the service answers the manifest and
    // download requests with 404.
    ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(App.Repo, "stubs/service/bin/Debug/net10.0/Service.dll") + "\""
      + (release == null ? "" : " --release " + release + " --notes \"Faster export.\" --installer \"" + Installer + "\"")) { UseShellExecute = false };
    start.EnvironmentVariables["Logging__LogLevel__Default"] = "Warning";
    process = Process.Start(start);
    // The port is polled every 200 ms for up to 150 attempts, about 30 seconds. The loop fails
    // early if the service process has already exited.
    for (int attempt = 0; ; attempt++) {
      try { using (new TcpClient("localhost", new Uri(LicenceConfig.Endpoint).Port)) return; }
      catch (SocketException) { Assert.True(attempt < 150 && !process.HasExited, "the service did not start"); Thread.Sleep(200); }
    }
  }

  public void Dispose() { process.Kill(); process.WaitForExit(10000); }
}
