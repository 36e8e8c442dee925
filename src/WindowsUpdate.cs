/*
 * Checks for, downloads and installs signed application updates. Run reads a one-field JSON
 * request, takes a session-wide mutex so only one update action runs at a time, dispatches to
 * Check, Prepare or Install, and writes the JSON result to the console. Each action gets the
 * newest manifest through Latest, which accepts it only after its ES256 signature and claims pass
 * Verify. Prepare stages the installer in a per-version folder and checks it against the signed
 * size and SHA-256. Install starts a copy of the running executable from that folder. Apply
 * signals the installed app to close, waits for its executable to unlock, runs the installer
 * silently and relaunches the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

static class WindowsUpdate {
  internal const string CurrentVersion = "0.4.2";
  /// <summary>
  /// The 20000-character limit matches the response cap enforced in Latest.
  /// </summary>
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 20000 };
  /// <summary>
  /// Trailing separators are trimmed so Root compares equal to InstallDirectory in Installed and to
  /// the staging path in Apply.
  /// </summary>
  private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
  private static readonly string InstallDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PLATESPEC");
  private static readonly string UpdateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PLATESPEC", "updates");

  /// <summary>
  /// Produces 64 lowercase hex characters with no dashes, the same form that Verify requires for
  /// the sha256 claim.
  /// </summary>
  private static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
  /// <summary>
  /// The path is trimmed and lowercased before hashing, so "C:\App\" and "c:\app" give the same
  /// event name for the running app and the updater.
  /// </summary>
  internal static string ShutdownName(string directory) { return "Local\\PLATESPEC.Shutdown." + Hash(Encoding.UTF8.GetBytes(directory.TrimEnd('\\', '/').ToLowerInvariant())); }
  private static string Text(Dictionary<string, object> value, string name) { return WindowsLicence.Text(value, name); }
  private static long Number(Dictionary<string, object> value, string name) { return WindowsLicence.Integer(value, name); }

  private static HttpWebRequest Request(string url) {
    Uri uri = new Uri(url), expected = new Uri(LicenceConfig.Endpoint);
    // The host and port must match the configured endpoint, with no user info or fragment, and the
    // scheme must be https.
    if (uri.Host != expected.Host || uri.Port != expected.Port || uri.UserInfo != "" || uri.Fragment != "" || uri.Scheme != "https") throw new Exception("Unsafe update address.");
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
    // Redirects are off, so a response cannot move a request to another host that this check never
    // saw.
    request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
    return request;
  }

  /// <summary>
  /// The token is header.claims.signature in base64url. The signature covers the first two encoded
  /// parts joined by a dot.
  /// </summary>
  internal static Dictionary<string, object> Verify(string token) {
    if (token == null || token.Length > 12000) throw new Exception("Update signature is invalid.");
    string[] parts = token.Split('.'); if (parts.Length != 3) throw new Exception("Update signature is invalid.");
    Dictionary<string, object> header = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(WindowsLicence.Decode(parts[0])));
    // The header must hold exactly three fields: typ, alg and kid.
    if (header.Count != 3 || Text(header, "typ") != "PLATESPEC-UPDATE" || Text(header, "alg") != "ES256") throw new Exception("Update signature is invalid.");
    Dictionary<string, string> keys = Json.Deserialize<Dictionary<string, string>>(LicenceConfig.PublicKeysJson);
    // kid picks the PEM key from the configured map, and an unknown id is rejected.
    string key; if (!keys.TryGetValue(Text(header, "kid"), out key)) throw new Exception("Update signing key is not trusted.");
    byte[] signature = WindowsLicence.Decode(parts[2]);
    // ES256 over P-256 gives a raw r||s signature of 64 bytes, which is the form ECDsaCng
    // verifies.
    if (signature.Length != 64) throw new Exception("Update signature is invalid.");
    using (CngKey publicKey = WindowsLicence.Issuer(key)) using (ECDsaCng ecdsa = new ECDsaCng(publicKey)) {
      ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
      if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]), signature)) throw new Exception("Update signature is invalid.");
    }
    // Claims are parsed only after the signature has passed.
    Dictionary<string, object> claims = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(WindowsLicence.Decode(parts[1])));
    string version = Text(claims, "version");
    // Example of accepted values: version "0.4.3", with three parts of one to three digits; sha256
    // as 64 lowercase hex; bytes from 10000 to 200000000. The url must equal the endpoint download
    // path built from that version, so a signed manifest cannot point elsewhere.
    if (Text(claims, "iss") != "platespec-updates" || Text(claims, "aud") != "platespec-windows-update" || Text(claims, "channel") != "stable" ||
        !Regex.IsMatch(version, "^[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}$") || Text(claims, "notes").Length > 2000 ||
        !Regex.IsMatch(Text(claims, "sha256"), "^[a-f0-9]{64}$") || Number(claims, "bytes") < 10000 || Number(claims, "bytes") > 200000000 ||
        Text(claims, "installer") != "nsis" || Text(claims, "url") != LicenceConfig.Endpoint + "/downloads/windows/PLATESPEC-Setup-" + version + ".exe")
      throw new Exception("Update details are invalid.");
    return claims;
  }

  private static Dictionary<string, object> Latest() {
    using (HttpWebResponse response = (HttpWebResponse)Request(LicenceConfig.Endpoint + "/api/updates/windows/stable").GetResponse()) {
      // An unknown ContentLength is -1 and passes here, so the read below enforces the real size.
      if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 20000) throw new Exception("Update service is unavailable.");
      using (Stream stream = response.GetResponseStream()) using (StreamReader reader = new StreamReader(stream)) {
        // The buffer is one character over the limit. The loop stops when the buffer is full or
        // the stream ends, so a count of 20001 means the body was too large.
        char[] chunk = new char[20001]; int count = 0, read;
        while (count < chunk.Length && (read = reader.Read(chunk, count, chunk.Length - count)) > 0) count += read;
        if (count > 20000) throw new Exception("Update response is too large.");
        var result = Json.Deserialize<Dictionary<string, object>>(new string(chunk, 0, count));
        // Only the verified claims from the response's manifest field are returned.
        return Verify(Text(result, "manifest"));
      }
    }
  }
  private static string Stage(Dictionary<string, object> claims) { return Path.Combine(UpdateDirectory, Text(claims, "version")); }
  private static string Package(Dictionary<string, object> claims) { return Path.Combine(Stage(claims), "PLATESPEC-Setup-" + Text(claims, "version") + ".exe"); }
  /// <summary>
  /// System.Version compares each part as a number, so "0.10.0" is newer than "0.4.2".
  /// </summary>
  private static bool Newer(Dictionary<string, object> claims) { return new Version(Text(claims, "version")) > new Version(CurrentVersion); }
  internal static void VerifyPackage(Dictionary<string, object> claims) {
    string file = Package(claims);
    // The cheap size check runs before hashing the whole file.
    if (!File.Exists(file) || new FileInfo(file).Length != Number(claims, "bytes")) throw new Exception("The downloaded update is incomplete.");
    using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(file)) {
      string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
      if (hash != Text(claims, "sha256")) throw new Exception("The update failed verification. Download it again.");
    }
  }
  /// <summary>
  /// True only when running from the per-user install folder that contains the marker file. The
  /// path comparison ignores case.
  /// </summary>
  private static bool Installed() { return string.Equals(Root, InstallDirectory, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(Root, "installed.marker")); }

  private static object Check() {
    Dictionary<string, object> claims;
    try { claims = Latest(); return new { current = CurrentVersion, available = Text(claims, "version"), notes = Text(claims, "notes"), updateAvailable = Newer(claims), installed = Installed(), message = "You're using the latest PLATESPEC version." }; }
    catch (WebException error) {
      HttpWebResponse response = error.Response as HttpWebResponse;
      // A 404 means the channel is not yet published. Other web errors become a connection
      // message, and non-web errors propagate.
      if (response != null && response.StatusCode == HttpStatusCode.NotFound) return new { current = CurrentVersion, updateAvailable = false, message = "The public update channel is being prepared. This build is for testing." };
      throw new Exception("Cannot reach the update service. Check your internet connection.");
    }
  }
  private static object Prepare() {
    if (!Installed()) throw new Exception("Install PLATESPEC using the Windows installer to enable in-app updates. Your licence and saved settings are retained.");
    Dictionary<string, object> claims = Latest(); if (!Newer(claims)) return new { downloaded = false, message = "You're using the latest PLATESPEC version." };
    Directory.CreateDirectory(Stage(claims));
    // Data goes to a .download file first, so the final package path only ever holds a complete
    // download.
    string partialFile = Package(claims) + ".download";
    using (HttpWebResponse response = (HttpWebResponse)Request(Text(claims, "url")).GetResponse()) {
      // The announced length must equal the signed byte count before any data is written.
      if (response.StatusCode != HttpStatusCode.OK || response.ContentLength != Number(claims, "bytes")) throw new Exception("Update download size did not match.");
      using (Stream source = response.GetResponseStream(), target = File.Create(partialFile)) {
        byte[] buffer = new byte[65536]; int read; long total = 0;
        // The download aborts as soon as it passes the expected size, which caps disk use.
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0) { total += read; if (total > Number(claims, "bytes")) throw new Exception("Update download is too large."); target.Write(buffer, 0, read); }
        if (total != Number(claims, "bytes")) throw new Exception("The update download was interrupted.");
      }
    }
    // Any old package is deleted first because File.Move will not overwrite an existing file.
    if (File.Exists(Package(claims))) File.Delete(Package(claims)); File.Move(partialFile, Package(claims));
    VerifyPackage(claims);
    return new { downloaded = true, version = Text(claims, "version") };
  }
  /// <summary>
  /// The manifest is fetched again and the staged package re-verified before anything runs.
  /// </summary>
  private static object Install() {
    if (!Installed()) throw new Exception("In-app updates require the installed Windows version.");
    Dictionary<string, object> claims = Latest(); if (!Newer(claims)) throw new Exception("No newer update is available.");
    VerifyPackage(claims);
    string copy = Path.Combine(Stage(claims), "PLATESPEC-Updater.exe");
    // The running executable is copied into the staging folder so the helper runs outside the
    // install folder, where the installer must overwrite files.
    File.Copy(Path.Combine(Root, "PLATESPEC.exe"), copy, true);
    ProcessStartInfo start = new ProcessStartInfo(copy, "--apply-update") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
    // The helper is not awaited, so the result returns at once.
    Process.Start(start);
    return new { started = true };
  }
  internal static void Apply() {
    try {
      Dictionary<string, object> claims = Latest();
      // This passes only when running from the staging folder of the current newer version, that
      // is, from the copy Install placed there.
      if (!Newer(claims) || Path.GetFullPath(Root) != Path.GetFullPath(Stage(claims))) throw new Exception("Update helper location is invalid.");
      VerifyPackage(claims);
      if (!File.Exists(Path.Combine(InstallDirectory, "installed.marker"))) throw new Exception("PLATESPEC installation was not found.");
      string installed = FileVersionInfo.GetVersionInfo(Path.Combine(InstallDirectory, "PLATESPEC.exe")).FileVersion;
      // This refuses to downgrade or reinstall when the installed file version is equal or higher.
      if (new Version(installed) >= new Version(Text(claims, "version"))) throw new Exception("This update is already installed or has been superseded.");
      Thread.Sleep(1200);
      // OpenExisting throws if the app has not created the event. That error reaches the message
      // box below.
      using (EventWaitHandle signal = EventWaitHandle.OpenExisting(ShutdownName(InstallDirectory)))
        signal.Set();
      string appPath = Path.Combine(InstallDirectory, "PLATESPEC.exe");
      bool closed = false;
      // The loop tries up to 60 times, 500 ms apart (about 30 s), to open the executable
      // exclusively. Success means no process still holds it.
      for (int attempt = 0; attempt < 60; attempt++) {
        try { using (new FileStream(appPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {} closed = true; break; }
        catch (IOException) { Thread.Sleep(500); }
      }
      if (!closed) throw new Exception("Close PLATESPEC completely, then retry the update.");
      // The package is checked again right before it runs, since it could have changed during the
      // wait.
      VerifyPackage(claims);
      // NSIS /S runs silently, and /D sets the target folder and must come last.
      ProcessStartInfo start = new ProcessStartInfo(Package(claims), "/S /D=" + InstallDirectory) { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
      using (Process installer = Process.Start(start)) {
        installer.WaitForExit();
        if (installer.ExitCode != 0) throw new Exception("Windows could not complete the update. Run the installer again.");
      }
      Process.Start(new ProcessStartInfo(appPath) { UseShellExecute = false });
    } catch (Exception error) {
      MessageBox.Show(error.Message, "PLATESPEC update", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  internal static void Run(string input) {
    Dictionary<string, object> request = Json.Deserialize<Dictionary<string, object>>(input);
    // The request must contain exactly one field, action.
    if (request.Count != 1) throw new Exception("Invalid update request.");
    string action = Text(request, "action");
    object result;
    using (Mutex mutex = new Mutex(false, "Local\\PLATESPEC.Updates")) {
      bool acquired;
      // WaitOne(0) does not block. A mutex abandoned by a process that exited counts as acquired.
      try { acquired = mutex.WaitOne(0); }
      catch (AbandonedMutexException) { acquired = true; }
      if (!acquired) throw new Exception("Another update is running.");
      try {
        if (action == "check") result = Check();
        else if (action == "prepare") result = Prepare();
        else if (action == "install") result = Install();
        else throw new Exception("Invalid update request.");
      } finally { mutex.ReleaseMutex(); }
    }
    // The action's result object is written to standard output as JSON.
    Console.WriteLine(Json.Serialize(result));
  }
}
