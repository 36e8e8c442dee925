// The settings of the build under Mono, in place of src/LicenceConfig.cs: updates and activation go to the
// stand-in service on this machine (stubs/service), and only that service's manifest key is trusted.
static class LicenceConfig {
  /// <summary>
  /// Every update request and download URL must be on this host and port.
  /// </summary>
  internal const string Endpoint = "https://localhost:48443";
  internal const string ActivationEndpoint = "https://localhost:48443";
  /// <summary>
  /// Signing keys trusted for manifests, keyed by the header's kid; each value is a PEM public key.
  /// </summary>
  internal const string PublicKeysJson =
    "{\"standin-2026-12\":\""
    + "-----BEGIN PUBLIC KEY-----\\n"
    + "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELMmtnqTACDkvQbxG2OvD4JVrURwv\\n"
    + "TGd61vPrx5i0vSUpO4OzVS0rlz7CGpNROruz8g4dY9JR666ndNH8EwhmaA==\\n"
    + "-----END PUBLIC KEY-----\\n"
    + "\"}";
  internal const bool TestMode = false;
  internal const string StateScope = "production";
}
