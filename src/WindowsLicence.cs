/*
 * Keeps a per-user, device-bound licence lease and answers JSON requests about it. Identity
 * creates a P-256 device key on first use, and Activate proves ownership of that key to the
 * activation server, which returns a signed lease token. Activate verifies the lease and stores it
 * in a DPAPI-protected file, together with the server time, the boot session, the tick count and
 * the wall-clock time. Status later re-verifies the lease at a time derived from that stored
 * anchor plus the ticks elapsed since, not from the local clock. Run is the entry point: it
 * serialises callers with a named mutex, dispatches on "action" and prints one JSON result.
 * Failures travel as Denied reason codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Management;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

internal static class WindowsLicence {
    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();

    /// <summary>
    /// The length limit is raised above the serializer's default so that an export result carrying
    /// up to 16,000,000 characters of content can still be serialised in Run.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer() { MaxJsonLength = 34000000 };
    /// <summary>
    /// Passed to both Protect and Unprotect. Changing these bytes makes every existing state file
    /// fail to decrypt, which is reported as state_unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RENBELIA-device-v1:production");
    private static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENBELIA", "licensing", "production.bin");

    /// <summary>
    /// serverSeconds is the lease's iat in server seconds, elapsedMs is the tick count captured at
    /// activation, wallMs is the Unix-millisecond wall clock at activation, and boot identifies the
    /// boot session those ticks belong to.
    /// </summary>
    internal class Stored {
        public string privateKey { get; set; }
        public string activationKey { get; set; }
        public string lease { get; set; }
        public string boot { get; set; }
        public long serverSeconds { get; set; }
        public long elapsedMs { get; set; }
        public long wallMs { get; set; }
    }

    internal class Denied : Exception { internal Denied(string reason) : base(reason) { } }

    private static long WallMs() {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    /// <summary>
    /// The LastBootUpTime string identifies the current boot session. CheckedTime compares it with
    /// the stored value, because the tick count restarts after a reboot. If the query returns no
    /// row, the result is online_required.
    /// </summary>
    private static string Boot() {
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem")) {
            searcher.Options.Timeout = TimeSpan.FromSeconds(5);
            foreach (ManagementObject operatingSystem in searcher.Get()) return Convert.ToString(operatingSystem["LastBootUpTime"]);
        }
        throw new Denied("online_required");
    }

    /// <summary>
    /// A missing file yields null, meaning no device yet. A file over 20,000 bytes is refused
    /// before any decryption, and any decrypt or parse failure becomes state_unreadable.
    /// </summary>
    private static Stored Read() {
        if (!File.Exists(StateFile)) return null;
        if (new FileInfo(StateFile).Length > 20000) throw new Denied("state_unreadable");
        try {
            return Json.Deserialize<Stored>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(StateFile), Entropy, DataProtectionScope.CurrentUser)));
        } catch {
            throw new Denied("state_unreadable");
        }
    }

    /// <summary>
    /// Data is written to a uniquely named temporary file and then swapped in, so an interrupted
    /// write leaves the old file or the new one, never a partial file. The finally block removes
    /// the temporary file if the replace or move did not consume it.
    /// </summary>
    private static void Write(Stored state) {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
        byte[] plain = Encoding.UTF8.GetBytes(Json.Serialize(state));
        byte[] protectedData = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        string temporary = StateFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(temporary, protectedData);
            if (File.Exists(StateFile)) File.Replace(temporary, StateFile, null);
            else File.Move(temporary, StateFile);
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// The device key is created and persisted before any network call. A failed activation
    /// therefore keeps the same key, and the server sees the same fingerprint on retry. The CNG
    /// handle is disposed because the exported private blob in the state is the key's only copy.
    /// </summary>
    private static Stored Identity() {
        Stored state = Read();
        if (state != null) return state;
        CngKey key = null;
        try {
            key = CngKey.Create(CngAlgorithm.ECDsaP256, null, new CngKeyCreationParameters() { ExportPolicy = CngExportPolicies.AllowPlaintextExport });
            state = new Stored { privateKey = Convert.ToBase64String(key.Export(CngKeyBlobFormat.EccPrivateBlob)) };
        } finally {
            if (key != null) key.Dispose();
        }
        Write(state);
        return state;
    }

    private static CngKey Device(Stored state) {
        return CngKey.Import(Convert.FromBase64String(state.privateKey), CngKeyBlobFormat.EccPrivateBlob);
    }

    /// <summary>
    /// Reads value.Length / 2 hex pairs, so a trailing odd character is ignored.
    /// </summary>
    private static byte[] Hex(string value) {
        return Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(i * 2, 2), 16)).ToArray();
    }

    /// <summary>
    /// The public blob must be 72 bytes, with 32 at offset 4: an 8-byte header followed by 64
    /// coordinate bytes. Those 64 bytes follow a fixed 27-byte prefix, giving the 91 bytes that
    /// Issuer checks on the way back.
    /// </summary>
    private static byte[] PublicDer(CngKey key) {
        byte[] blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
        if (blob.Length != 72 || BitConverter.ToInt32(blob, 4) != 32) throw new Denied("invalid_device");
        return Hex("3059301306072a8648ce3d020106082a8648ce3d03010703420004").Concat(blob.Skip(8)).ToArray();
    }

    private static string PublicPem(CngKey key) {
        return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(PublicDer(key), Base64FormattingOptions.InsertLineBreaks) + "\n-----END PUBLIC KEY-----\n";
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the DER public key, 64 characters. It must equal the lease's
    /// "device" claim and field 3 of the activation challenge.
    /// </summary>
    private static string Fingerprint(CngKey key) {
        using (SHA256 digest = SHA256.Create()) return BitConverter.ToString(digest.ComputeHash(PublicDer(key))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Inverse of PublicDer: strips the PEM armour, requires exactly 91 bytes with the same 27-byte
    /// prefix, and puts a fixed 8-byte header in front of the remaining 64 bytes to form an
    /// importable blob.
    /// </summary>
    internal static CngKey Issuer(string pem) {
        byte[] der = Convert.FromBase64String(pem.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace("\r", "").Replace("\n", ""));
        byte[] prefix = Hex("3059301306072a8648ce3d020106082a8648ce3d03010703420004");
        if (der.Length != 91 || !der.Take(27).SequenceEqual(prefix)) throw new Denied("invalid_lease");
        return CngKey.Import(Hex("4543533120000000").Concat(der.Skip(27)).ToArray(), CngKeyBlobFormat.EccPublicBlob);
    }

    private static string B64(byte[] bytes) {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Accepts only unpadded base64url. The re-encoding comparison rejects strings with more than
    /// one spelling. For example, "QR" decodes to the byte 0x41 but re-encodes as "QQ", so it is
    /// refused.
    /// </summary>
    internal static byte[] Decode(string value) {
        if (!Regex.IsMatch(value, "^[A-Za-z0-9_-]+$")) throw new Denied("invalid_lease");
        byte[] decoded = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '='));
        if (B64(decoded) != value) throw new Denied("invalid_lease");
        return decoded;
    }

    internal static string Text(Dictionary<string, object> value, string key) {
        object item;
        if (!value.TryGetValue(key, out item) || !(item is string)) throw new Denied("invalid_lease");
        return (string)item;
    }

    /// <summary>
    /// The serializer yields int or long for JSON integers, so fractional numbers are rejected. The
    /// range is 0 to 2^53−1, the largest integer a JavaScript number holds exactly.
    /// </summary>
    internal static long Integer(Dictionary<string, object> value, string key) {
        object item;
        if (!value.TryGetValue(key, out item) || !(item is int || item is long)) throw new Denied("invalid_lease");
        long result = Convert.ToInt64(item);
        if (result < 0 || result > 9007199254740991L) throw new Denied("invalid_lease");
        return result;
    }

    /// <summary>
    /// Checks a three-part header.payload.signature token in a fixed order. The header must have
    /// exactly alg, typ and kid, and kid selects the issuer key. The 64-byte raw signature is
    /// verified over the first two parts before any claim is parsed. Claim checks follow, and the
    /// time window is checked last, so a genuine but outdated lease reports "expired" rather than
    /// invalid_lease.
    /// </summary>
    internal static Dictionary<string, object> Verify(string token, string fingerprint, long now) {
        if (token == null || token.Length > 8192) throw new Denied("invalid_lease");
        string[] parts = token.Split('.');
        if (parts.Length != 3) throw new Denied("invalid_lease");
        Dictionary<string, object> header = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Decode(parts[0])));
        if (header.Count != 3 || Text(header, "alg") != "ES256" || Text(header, "typ") != "RENBELIA-LEASE") throw new Denied("invalid_lease");
        Dictionary<string, string> keys = Json.Deserialize<Dictionary<string, string>>("{\"renbelia-production-2026-10\":\"-----BEGIN PUBLIC KEY-----\\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/1qa2G42cx1kijQMEknxtcg6tprm\\n6CzjmLc/u724g0189AuTzn1T5ECbKDjzq4YOtyRdyQWRHeXlf3eRc3L/sg==\\n-----END PUBLIC KEY-----\\n\"}");
        string pem;
        if (!keys.TryGetValue(Text(header, "kid"), out pem)) throw new Denied("invalid_lease");
        byte[] signature = Decode(parts[2]);
        if (signature.Length != 64) throw new Denied("invalid_lease");
        using (CngKey publicKey = Issuer(pem))
        using (ECDsaCng verifier = new ECDsaCng(publicKey)) {
            verifier.HashAlgorithm = CngAlgorithm.Sha256;
            if (!verifier.VerifyData(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]), signature)) throw new Denied("invalid_lease");
        }
        Dictionary<string, object> claims = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Decode(parts[1])));
        long issuedAt = Integer(claims, "iat"), notBefore = Integer(claims, "nbf"), expires = Integer(claims, "exp"), paidUntil = Integer(claims, "paid_until");
        string subject = Text(claims, "sub");
        // Lease lifetime may not exceed 30 days (2,592,000 seconds), may not outlast paid_until,
        // and must start exactly at issue time.
        if (Text(claims, "iss") != "renbelia-licensing" || Text(claims, "aud") != "renbelia-windows" || Text(claims, "device") != fingerprint || subject.Length < 1 || subject.Length > 128 || Integer(claims, "version") < 1 || issuedAt != notBefore || expires <= issuedAt || expires > paidUntil || expires - issuedAt > 30L * 24L * 3600L) throw new Denied("invalid_lease");
        object rawFeatures = claims["features"];
        IEnumerable sequence = rawFeatures as IEnumerable;
        if (sequence == null || rawFeatures is string) throw new Denied("invalid_lease");
        object[] raw = sequence.Cast<object>().ToArray();
        // Non-string entries become null and fail the join. Order does not matter:
        // ["print","design","export"] sorts to "design,export,print". The length check rejects
        // duplicates such as ["design","design","export"].
        if (raw.Length != 3 || string.Join(",", raw.Select(x => x as string).OrderBy(x => x)) != "design,export,print") throw new Denied("invalid_lease");
        // now is in seconds and exp is exclusive: at now == exp the lease is already expired.
        if (now < notBefore || now >= expires) throw new Denied("expired");
        return claims;
    }

    private static Dictionary<string, object> Status(Stored state) {
        Dictionary<string, string> keys = Json.Deserialize<Dictionary<string, string>>("{\"renbelia-production-2026-10\":\"-----BEGIN PUBLIC KEY-----\\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/1qa2G42cx1kijQMEknxtcg6tprm\\n6CzjmLc/u724g0189AuTzn1T5ECbKDjzq4YOtyRdyQWRHeXlf3eRc3L/sg==\\n-----END PUBLIC KEY-----\\n\"}");
        if (keys.Count == 0) throw new Denied("setup_pending");
        if (state == null || string.IsNullOrEmpty(state.lease)) throw new Denied("not_activated");
        long checkedAt = CheckedTime(state, Boot(), (long)GetTickCount64(), WallMs());
        Dictionary<string, object> claims;
        using (CngKey key = Device(state)) claims = Verify(state.lease, Fingerprint(key), checkedAt);
        // Binds the lease to the stored time anchor, so a lease paired with another activation's
        // serverSeconds is rejected.
        if (Integer(claims, "iat") != state.serverSeconds) throw new Denied("state_unreadable");
        return new Dictionary<string, object> { { "allowed", true }, { "reason", "active" }, { "testMode", false }, { "expiresAt", Integer(claims, "exp") }, { "paidUntil", Integer(claims, "paid_until") }, { "checkedAt", checkedAt } };
    }

    /// <summary>
    /// Trusted time is the server time at activation plus the whole seconds of ticks since then.
    /// Example: serverSeconds 1,000,000, elapsedMs 50,000 and current ticks 3,650,000 give
    /// 1,000,000 + 3,600 = 1,003,600. Wall time only guards against the clock moving more than five
    /// minutes backwards. The checked addition turns overflow into an exception, which Status()
    /// reports as state_unreadable.
    /// </summary>
    internal static long CheckedTime(Stored state, string boot, long elapsed, long wall) {
        if (string.IsNullOrEmpty(state.boot) || state.boot != boot || elapsed < state.elapsedMs || state.elapsedMs < 0 || state.serverSeconds < 0) throw new Denied("online_required");
        if (wall < state.wallMs - 300000) throw new Denied("clock_changed");
        return checked(state.serverSeconds + (elapsed - state.elapsedMs) / 1000);
    }

    /// <summary>
    /// Success returns a Dictionary and failure returns an anonymous object. Activate's refresh
    /// fallback depends on that difference. Denied keeps its reason, and any other exception
    /// becomes state_unreadable.
    /// </summary>
    internal static object Status() {
        try {
            return Status(Read());
        } catch (Denied error) {
            return Rejected(error.Message);
        } catch {
            return Rejected("state_unreadable");
        }
    }

    private static object Rejected(string reason) {
        return new { allowed = false, reason, testMode = false };
    }

    /// <summary>
    /// Every failure, whatever its reason, becomes the one user-facing message.
    /// </summary>
    internal static void RequireOutput() {
        try {
            Status(Read());
        } catch {
            throw new Denied("A valid RENBELIA licence is required for printing or artwork export. Open Activation in the software.");
        }
    }

    private static bool LoopbackTest(Uri uri) {
        return uri.IsLoopback && uri.Scheme == "http" && false;
    }

    /// <summary>
    /// Endpoints other than https are refused unless LoopbackTest accepts them. The protocol
    /// setting applies to the whole process. A non-success HTTP status makes GetResponse throw a
    /// WebException, which Activate handles.
    /// </summary>
    private static Dictionary<string, object> Post(string route, object body) {
        Uri baseUri = new Uri(LicenceConfig.ActivationEndpoint);
        if (baseUri.Scheme != "https" && !LoopbackTest(baseUri)) throw new Denied("setup_pending");
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(LicenceConfig.ActivationEndpoint + route);
        request.Method = "POST";
        request.ContentType = "application/json";
        request.Timeout = 15000;
        request.ReadWriteTimeout = 15000;
        request.AllowAutoRedirect = false;
        byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
        request.ContentLength = bytes.Length;
        using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) using (Stream stream = response.GetResponseStream()) using (StreamReader reader = new StreamReader(stream)) {
            if (response.StatusCode != HttpStatusCode.OK) throw new Denied("activation_unavailable");
            // One character beyond the 16,000-character limit is read, so filling the buffer means
            // the response was too large.
            char[] buffer = new char[16001];
            int length = 0;
            while (length < buffer.Length) {
                int read = reader.Read(buffer, length, buffer.Length - length);
                if (read <= 0) break;
                length += read;
            }
            if (length > 16000) throw new Denied("invalid_lease");
            return Json.Deserialize<Dictionary<string, object>>(new string(buffer, 0, length));
        }
    }

    /// <summary>
    /// With refresh, the stored activation key is reused. Otherwise the supplied one must match PS-
    /// followed by 32 base64url characters.
    /// </summary>
    private static object Activate(string supplied, bool refresh) {
        Dictionary<string, string> keys = Json.Deserialize<Dictionary<string, string>>("{\"renbelia-production-2026-10\":\"-----BEGIN PUBLIC KEY-----\\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/1qa2G42cx1kijQMEknxtcg6tprm\\n6CzjmLc/u724g0189AuTzn1T5ECbKDjzq4YOtyRdyQWRHeXlf3eRc3L/sg==\\n-----END PUBLIC KEY-----\\n\"}");
        if (keys.Count == 0) return Rejected("setup_pending");
        Stored state = Identity();
        string activationKey = refresh ? state.activationKey : supplied;
        if (activationKey == null || !Regex.IsMatch(activationKey, "^PS-[A-Za-z0-9_-]{32}$")) return Rejected("invalid_key");
        try {
            using (CngKey key = Device(state)) {
                string boot = Boot();
                // Ticks are captured before the round trip while the server time arrives after it.
                // Computed times therefore run slightly ahead by the round-trip duration, which
                // can only make the lease expire sooner.
                long elapsed = (long)GetTickCount64();
                Dictionary<string, object> challenge = Post("/api/v1/activation/challenge", new { activationKey, devicePublicKeyPem = PublicPem(key) });
                if (Text(challenge, "signatureFormat") != "P256-SHA256-P1363") throw new Denied("invalid_lease");
                byte[] message = Decode(Text(challenge, "message"));
                if (message.Length > 1024) throw new Denied("invalid_lease");
                string[] fields = Encoding.UTF8.GetString(message).Split('\n');
                // Only a message tied to this client's own key fingerprint and to this challenge's
                // id, expiry and nonce is signed.
                if (fields.Length != 6 || fields[0] != "RENBELIA-ACTIVATION-v1" || fields[1] != Text(challenge, "challengeId") || fields[3] != Fingerprint(key) || fields[4] != Integer(challenge, "expiresAt").ToString() || fields[5] != Text(challenge, "nonce")) throw new Denied("invalid_lease");
                byte[] signature;
                using (ECDsaCng signer = new ECDsaCng(key)) {
                    signer.HashAlgorithm = CngAlgorithm.Sha256;
                    // SignData returns the 64-byte r‖s form that the P1363 signature format names.
                    signature = signer.SignData(message);
                }
                Dictionary<string, object> completed = Post("/api/v1/activation/complete", new { challengeId = Text(challenge, "challengeId"), nonce = Text(challenge, "nonce"), signature = B64(signature) });
                long serverSeconds = Integer(completed, "serverSeconds");
                string lease = Text(completed, "lease");
                Dictionary<string, object> claims = Verify(lease, Fingerprint(key), serverSeconds);
                // A reboot during activation would leave the captured ticks from a finished boot
                // session, so the boot value is re-read and compared.
                if (Integer(claims, "iat") != serverSeconds || Integer(completed, "expiresAt") != Integer(claims, "exp") || boot != Boot()) throw new Denied("invalid_lease");
                // State is changed and written only after every check has passed.
                state.activationKey = activationKey;
                state.lease = lease;
                state.boot = boot;
                state.serverSeconds = serverSeconds;
                state.elapsedMs = elapsed;
                state.wallMs = WallMs();
                Write(state);
                return Status(state);
            }
        } catch (WebException error) {
            HttpWebResponse response = error.Response as HttpWebResponse;
            // Status 0 means no HTTP response arrived at all, such as after a timeout or a
            // name-resolution failure.
            int status = (int)(response == null ? 0 : response.StatusCode);
            if (status == 401 || status == 403 || status == 409) {
                // An explicit refusal on refresh clears the stored lease, so the next Status
                // reports not_activated.
                if (refresh) {
                    state.lease = null;
                    Write(state);
                }
                return new { allowed = false, reason = status == 409 ? "workstation_limit" : "activation_denied", testMode = false };
            }
            // When a refresh cannot reach the server, a still-valid stored lease is returned with
            // reason "offline".
            if (refresh) {
                object current = Status();
                Dictionary<string, object> fallback = current as Dictionary<string, object>;
                if (fallback != null) { fallback["reason"] = "offline"; return fallback; }
            }
            return new { allowed = false, reason = status == 429 ? "rate_limited" : "activation_unavailable", testMode = false, httpStatus = status, transportStatus = error.Status.ToString() };
        }
    }

    internal static void Run(string input) {
        // Local\ scopes the mutex to the session. An abandoned mutex still grants ownership, so a
        // crashed holder does not block later calls.
        using (Mutex busy = new Mutex(false, @"Local\RENBELIA.Licensing.production")) {
            bool owned;
            try { owned = busy.WaitOne(30000); } catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new Denied("licence_busy");
            try {
                Dictionary<string, object> request = Json.Deserialize<Dictionary<string, object>>(input);
                string action = Text(request, "action");
                object result;
                if (action == "status") result = Status();
                else if (action == "activate") result = Activate(Text(request, "activationKey"), false);
                else if (action == "refresh") result = Activate(null, true);
                else if (action == "authorise") { RequireOutput(); result = Status(); }
                else if (action == "export") { RequireOutput(); string content = Text(request, "content"); if (content.Length > 16000000 || !content.StartsWith("<svg ")) throw new Denied("invalid_output"); result = new { content }; }
                else throw new Denied("invalid_request");
                // Exactly one JSON line goes to standard output. Denied errors raised here, such
                // as invalid_request or invalid_output, propagate to the caller instead.
                Console.WriteLine(Json.Serialize(result));
            } finally {
                busy.ReleaseMutex();
            }
        }
    }
}
