using System;
using Xunit;

public class LicenceJobs {
  const string InvalidKey = "{\"allowed\":false,\"reason\":\"invalid_key\",\"testMode\":false}";
  const string Required = "{\"error\":\"A valid RENBELIA licence is required for printing or artwork export. Open Activation in the software.\"}";

  [Fact]
  public void StatusIsNotActivated() {
    using (App app = new App().Start()) Assert.Equal(App.NotActivated, app.Ask("{\"action\":\"status\"}"));
  }

  [Fact]
  public void OutputNeedsTheLicenceBeforeItsContent() {
    using (App app = new App().Start()) {
      Assert.Equal(Required, app.Ask("{\"action\":\"authorise\"}"));
      Assert.Equal(Required, app.Ask("{\"action\":\"export\",\"content\":\"<svg ...>\"}"));
      Assert.Equal("{\"error\":\"invalid_request\"}", app.Ask("{\"action\":\"print\"}"));
    }
  }

  [Fact]
  public void TheDeviceKeyStaysReadableAcrossRuns() {
    using (App app = new App().Start()) {
      Assert.Equal(InvalidKey, app.Ask("{\"action\":\"activate\",\"activationKey\":\"PS-abc\"}"));
      app.Dispose();
      // Start on the same App reuses its Data folder, so this run reads the device key the first
      // run left there.
      Assert.Equal(App.NotActivated, app.Start().Ask("{\"action\":\"status\"}"));
    }
  }

  [Fact]
  public void TheLicenceServerRefusesActivation() {
    using (new Service()) using (App app = new App().Start()) {
      // This key draws activation_denied from the refusing service, where PS-abc drew invalid_key.
      // The status and refresh replies that follow show that the refusal stored no licence.
      Assert.Equal("{\"allowed\":false,\"reason\":\"activation_denied\",\"testMode\":false}", app.Ask("{\"action\":\"activate\",\"activationKey\":\"PS-abcdefghijklmnopqrstuvwxyz_-2345\"}"));
      Assert.Equal(App.NotActivated, app.Ask("{\"action\":\"status\"}"));
      Assert.Equal(InvalidKey, app.Ask("{\"action\":\"refresh\"}"));
    }
  }
}

public class LicenceRules {
  /// <summary>
  /// The message of a Denied exception is its reason code.
  /// </summary>
  static void Refused(string reason, Action action) { Assert.Equal(reason, Assert.Throws<WindowsLicence.Denied>(action).Message); }

  [Fact]
  public void VerifyTrustsOnlyTheVendorsKey() {
    string lease = App.Sign("{\"alg\":\"ES256\",\"typ\":\"RENBELIA-LEASE\",\"kid\":\"renbelia-production-2026-10\"}",
      "{\"iss\":\"renbelia-licensing\",\"aud\":\"renbelia-windows\",\"device\":\"abc\",\"sub\":\"user\",\"version\":1,\"iat\":1000,\"nbf\":1000,\"exp\":2000,\"paid_until\":3000,\"features\":[\"design\",\"export\",\"print\"]}");
    // A lease naming a production kid is refused even though it is signed. With a fourth dotted
    // part appended, it is refused as well.
    Refused("invalid_lease", () => WindowsLicence.Verify(lease, "abc", 1500));
    Refused("invalid_lease", () => WindowsLicence.Verify(lease + ".x", "abc", 1500));
  }

  [Fact]
  public void CheckedTimeCountsTicksWithinOneBoot() {
    // Worked case: 95500 − 5000 gives 90500 ms of ticks within the same boot, so the time is 1000
    // + 90 = 1090 s, with the half second dropped. A different boot id, or ticks below the stored
    // 5000, means going online. Here the wall clock may read as low as 700000 ms; one less gives
    // clock_changed.
    WindowsLicence.Stored state = new WindowsLicence.Stored { boot = "boot", serverSeconds = 1000, elapsedMs = 5000, wallMs = 1000000 };
    Refused("online_required", () => WindowsLicence.CheckedTime(state, "another", 95500, 1000000));
    Refused("online_required", () => WindowsLicence.CheckedTime(state, "boot", 4999, 1000000));
    Refused("clock_changed", () => WindowsLicence.CheckedTime(state, "boot", 95500, 699999));
    Assert.Equal(1090, WindowsLicence.CheckedTime(state, "boot", 95500, 700000));
  }

  [Fact]
  public void DecodeTakesOnlyCanonicalText() {
    // "QQ" is the unpadded base64url of 0x41. Padding is refused, and so is "QR", whose last
    // character leaves a nonzero unused bit.
    Assert.Equal(new byte[] { 0x41 }, WindowsLicence.Decode("QQ"));
    Refused("invalid_lease", () => WindowsLicence.Decode("QQ=="));
    Refused("invalid_lease", () => WindowsLicence.Decode("QR"));
  }
}
