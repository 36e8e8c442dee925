/// <summary>
/// Holds the fixed settings that the update code reads: the service endpoints, a JSON map from key
/// id to PEM public key for checking signed update manifests, and a test-mode flag and state scope.
/// </summary>
static class LicenceConfig {
  internal const string Endpoint = "https://service.example";
  internal const string ActivationEndpoint = "https://activation-service.example";
  internal const string PublicKeysJson =
    "{\"platespec-production-2026-10\":\""
    + "-----BEGIN PUBLIC KEY-----\\n"
    + "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/1qa2G42cx1kijQMEknxtcg6tprm\\n"
    + "6CzjmLc/u724g0189AuTzn1T5ECbKDjzq4YOtyRdyQWRHeXlf3eRc3L/sg==\\n"
    + "-----END PUBLIC KEY-----\\n"
    + "\"}";
  internal const bool TestMode = false;
  internal const string StateScope = "production";
}
