// Stand-in for the vendor's service, on LicenceConfig.Endpoint over HTTPS with the certificate cert.pem and
// key.pem beside it. It publishes the release given on its command line (--release <version> --notes <text>
// --installer <file>) as an update manifest signed ES256 with manifest-key.pem, and serves that file. As the
// licence server it refuses every activation.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(LicenceConfig.Endpoint);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
  https.ServerCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "cert.pem"), Path.Combine(AppContext.BaseDirectory, "key.pem"))));
WebApplication app = builder.Build();
string? version = app.Configuration["release"], notes = app.Configuration["notes"] ?? "", installer = app.Configuration["installer"];
string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

app.MapGet("/api/updates/windows/stable", () => {
  if (version == null || installer == null) return Results.NotFound();
  byte[] file = File.ReadAllBytes(installer);
  string signed = Part(new { typ = "PLATESPEC-UPDATE", alg = "ES256", kid = "standin-2026-12" }) + "." + Part(new {
    iss = "platespec-updates", aud = "platespec-windows-update", channel = "stable", version, notes,
    sha256 = Convert.ToHexStringLower(SHA256.HashData(file)), bytes = file.Length, installer = "nsis",
    url = LicenceConfig.Endpoint + "/downloads/windows/PLATESPEC-Setup-" + version + ".exe" });
  using ECDsa key = ECDsa.Create();
  key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "manifest-key.pem")));
  return Results.Json(new { manifest = signed + "." + Base64Url.EncodeToString(key.SignData(System.Text.Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256)) });
});
app.MapGet("/downloads/windows/PLATESPEC-Setup-{release}.exe", (string release) =>
  release == version && installer != null ? Results.File(Path.GetFullPath(installer), "application/octet-stream") : Results.NotFound());
app.MapPost("/api/v1/activation/challenge", () => Results.StatusCode(403));
app.MapPost("/api/v1/activation/complete", () => Results.StatusCode(403));
app.Run();
