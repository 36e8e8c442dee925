using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

public class UpdateJobs {
  const string Check = "{\"action\":\"check\"}";

  [Fact]
  public void CheckReadsThePublishedRelease() {
    using (new Service("0.5.0")) using (App app = new App().Start())
      Assert.Equal("{\"current\":\"0.4.2\",\"available\":\"0.5.0\",\"notes\":\"Faster export.\",\"updateAvailable\":true,\"installed\":false,\"message\":\"You\\u0027re using the latest PLATESPEC version.\"}", app.Ask(Check));
    // With no published release, the service answers 404, and check reports the channel as being
    // prepared instead of returning an error.
    using (new Service()) using (App app = new App().Start())
      Assert.Equal("{\"current\":\"0.4.2\",\"updateAvailable\":false,\"message\":\"The public update channel is being prepared. This build is for testing.\"}", app.Ask(Check));
  }

  /// <summary>
  /// Installs the program per user into the app's data folder with the stand-in installer, and starts it there.
  /// </summary>
  static App Installed(App app) {
    string folder = Path.Combine(app.Data, "Programs", "PLATESPEC");
    // /D= comes last and unquoted because the installer takes the rest of its command line as the
    // folder. The setup must exit with 0 within a minute.
    using (Process setup = Process.Start(new ProcessStartInfo("mono", "\"" + Service.Installer + "\" /S /D=" + folder) { UseShellExecute = false })) Assert.True(setup.WaitForExit(60000) && setup.ExitCode == 0);
    return app.Start(folder);
  }

  [Fact]
  public void PrepareDownloadsAndVerifiesForTheInstalledProgram() {
    using (new Service("0.5.0")) {
      // A program run from the build folder is not an installed copy, so prepare refuses it.
      using (App app = new App().Start())
        Assert.Equal("{\"error\":\"Install PLATESPEC using the Windows installer to enable in-app updates. Your licence and saved settings are retained.\"}", app.Ask("{\"action\":\"prepare\"}"));
      using (App app = Installed(new App())) {
        Assert.Equal("{\"downloaded\":true,\"version\":\"0.5.0\"}", app.Ask("{\"action\":\"prepare\"}"));
        // The download lands in local application data (under XDG_DATA_HOME) at
        // PLATESPEC/updates/<version>/PLATESPEC-Setup-<version>.exe, byte for byte the installer
        // that the service serves.
        Assert.Equal(File.ReadAllBytes(Service.Installer), File.ReadAllBytes(Path.Combine(app.Data, "PLATESPEC", "updates", "0.5.0", "PLATESPEC-Setup-0.5.0.exe")));
      }
    }
  }

  [Fact]
  public void InstallClosesTheAppRunsTheInstallerAndStartsItAgain() {
    using (new Service("0.5.0")) using (App app = Installed(new App())) {
      app.Ask("{\"action\":\"prepare\"}");
      string marker = Path.Combine(app.Data, "Programs", "PLATESPEC", "installed.marker");
      // Backdating the marker lets the last assertion tell a new install run apart from the one
      // Installed performed.
      File.SetLastWriteTimeUtc(marker, new DateTime(2000, 1, 1));
      Assert.Equal("{\"started\":true}", app.Ask("{\"action\":\"install\"}"));
      // The first process exits when the update helper sets the shutdown event named for its
      // folder, after which Program's watcher thread calls Environment.Exit.
      Assert.True(app.Process.WaitForExit(30000), "the app did not close on the helper's signal");
      // The app started again shares the first one's standard input and output.
      Assert.Equal(App.NotActivated, app.Ask("{\"action\":\"status\"}"));
      Assert.True(File.GetLastWriteTimeUtc(marker).Year > 2000, "the installer did not run");
    }
  }
}

public class UpdateRules {
  /// <summary>
  /// The sha256 of 64 'a' characters and the 10000 bytes are placeholders. Verify checks only the
  /// signed details, never a file.
  /// </summary>
  static string Claims(string version, string url) {
    return "{\"iss\":\"platespec-updates\",\"aud\":\"platespec-windows-update\",\"channel\":\"stable\",\"version\":\"" + version + "\",\"notes\":\"\","
      + "\"sha256\":\"" + new string('a', 64) + "\",\"bytes\":10000,\"installer\":\"nsis\",\"url\":\"" + url + "\"}";
  }

  static void Refused(string message, string token) { Assert.Equal(message, Assert.Throws<Exception>(() => WindowsUpdate.Verify(token)).Message); }

  [Fact]
  public void VerifyTakesOnlyTrustedUnalteredManifests() {
    string header = "{\"typ\":\"PLATESPEC-UPDATE\",\"alg\":\"ES256\",\"kid\":\"standin-2026-12\"}", url = LicenceConfig.Endpoint + "/downloads/windows/PLATESPEC-Setup-0.5.0.exe";
    string[] signed = App.Sign(header, Claims("0.5.0", url)).Split('.');
    Assert.Equal("0.5.0", WindowsUpdate.Verify(string.Join(".", signed))["version"]);
    // The key is the same but the kid is not in PublicKeysJson, so the manifest is refused before
    // its signature counts.
    Refused("Update signing key is not trusted.", App.Sign(header.Replace("standin-2026-12", "platespec-production-2026-10"), Claims("0.5.0", url)));
    // The claims are swapped for 0.6.0 under the original signature, so the signature no longer
    // matches the header and claims.
    Refused("Update signature is invalid.", signed[0] + "." + App.B64(System.Text.Encoding.UTF8.GetBytes(Claims("0.6.0", url))) + "." + signed[2]);
    // The manifest is properly signed, but its URL names 0.6.0 while its version is 0.5.0.
    Refused("Update details are invalid.", App.Sign(header, Claims("0.5.0", url.Replace("0.5.0", "0.6.0"))));
  }

  [Fact]
  public void VerifyPackageChecksTheSizeThenTheHash() {
    // The random version keeps the folder unique. It sits under this test process's local
    // application data, where VerifyPackage looks, and is removed in the finally block.
    string version = Path.GetRandomFileName(), folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PLATESPEC", "updates", version);
    string file = Path.Combine(Directory.CreateDirectory(folder).FullName, "PLATESPEC-Setup-" + version + ".exe");
    Dictionary<string, object> claims = new Dictionary<string, object> { { "version", version }, { "bytes", 10000 }, { "sha256", new string('a', 64) } };
    try {
      File.WriteAllBytes(file, new byte[9999]);
      // A file of 9999 bytes against the claimed 10000 fails the size check before any hashing.
      Assert.Equal("The downloaded update is incomplete.", Assert.Throws<Exception>(() => WindowsUpdate.VerifyPackage(claims)).Message);
      File.WriteAllBytes(file, new byte[10000]);
      // The size now matches, but zero bytes do not hash to 64 'a' characters.
      Assert.Equal("The update failed verification. Download it again.", Assert.Throws<Exception>(() => WindowsUpdate.VerifyPackage(claims)).Message);
      // BitConverter.ToString gives uppercase pairs joined by hyphens, such as "AB-CD". The
      // hyphens are stripped and the letters lowercased to match the manifest's hex form.
      using (SHA256 sha = SHA256.Create()) claims["sha256"] = BitConverter.ToString(sha.ComputeHash(new byte[10000])).Replace("-", "").ToLowerInvariant();
      WindowsUpdate.VerifyPackage(claims);
    } finally {
      Directory.Delete(folder, true);
    }
  }
}
