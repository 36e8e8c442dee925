// Stand-in for Windows' CNG (CngKey, ECDsaCng), which Mono leaves unimplemented: P-256 keys in Windows' blob
// layout and ECDSA signatures in the 64-byte r||s form, with the curve work handed to BouncyCastle.
using System.Text;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography {
  /// <summary>
  /// CngKey.Dispose has an empty body in this stub, unlike Windows CNG, which releases the key's
  /// native handle.
  /// </summary>
  internal sealed class CngKey : IDisposable {
    private static readonly ECDomainParameters Curve = new ECDomainParameters(SecNamedCurves.GetByName("secp256r1"));
    internal readonly ECPublicKeyParameters Public;
    internal readonly ECPrivateKeyParameters Private;

    private CngKey(ECPublicKeyParameters publicKey, ECPrivateKeyParameters privateKey) { Public = publicKey; Private = privateKey; }

    /// <summary>
    /// In this stub, keyName and creationParameters are ignored, so a key is never stored under a
    /// name. Windows CNG keeps a named key in its key storage provider. This stub also rejects
    /// every algorithm except ECDsaP256, where Windows CNG supports others.
    /// </summary>
    public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters) {
      if (algorithm != CngAlgorithm.ECDsaP256) throw new NotSupportedException(algorithm.Algorithm);
      ECKeyPairGenerator generator = new ECKeyPairGenerator();
      generator.Init(new ECKeyGenerationParameters(Curve, new SecureRandom()));
      AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
      return new CngKey((ECPublicKeyParameters)pair.Public, (ECPrivateKeyParameters)pair.Private);
    }

    /// <summary>
    /// A blob is "ECS1" (public) or "ECS2" (private), the key length 32, X and Y, and for a private key D.
    /// </summary>
    public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format) {
      bool isPrivate = format == CngKeyBlobFormat.EccPrivateBlob;
      if (keyBlob.Length != (isPrivate ? 104 : 72) || Encoding.ASCII.GetString(keyBlob, 0, 4) != (isPrivate ? "ECS2" : "ECS1") || BitConverter.ToInt32(keyBlob, 4) != 32) throw new CryptographicException("Invalid key blob.");
      ECPublicKeyParameters publicKey = new ECPublicKeyParameters(Curve.Curve.ValidatePoint(new BigInteger(1, keyBlob, 8, 32), new BigInteger(1, keyBlob, 40, 32)), Curve);
      return new CngKey(publicKey, isPrivate ? new ECPrivateKeyParameters(new BigInteger(1, keyBlob, 72, 32), Curve) : null);
    }

    public byte[] Export(CngKeyBlobFormat format) {
      bool isPrivate = format == CngKeyBlobFormat.EccPrivateBlob;
      if (isPrivate && Private == null) throw new CryptographicException("The key has no private part.");
      byte[] header = Encoding.ASCII.GetBytes(isPrivate ? "ECS2" : "ECS1");
      return Arrays.ConcatenateAll(header, BitConverter.GetBytes(32), Public.Q.AffineXCoord.GetEncoded(), Public.Q.AffineYCoord.GetEncoded(), isPrivate ? BigIntegers.AsUnsignedByteArray(32, Private.D) : new byte[0]);
    }

    public void Dispose() { }
  }

  internal sealed class ECDsaCng : IDisposable {
    private readonly CngKey key;

    public ECDsaCng(CngKey key) { this.key = key; }

    public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;

    private byte[] Hash(byte[] data) {
      using (System.Security.Cryptography.HashAlgorithm hash = System.Security.Cryptography.HashAlgorithm.Create(HashAlgorithm.Algorithm)) return hash.ComputeHash(data);
    }

    public byte[] SignData(byte[] data) {
      ECDsaSigner signer = new ECDsaSigner();
      signer.Init(true, new ParametersWithRandom(key.Private, new SecureRandom()));
      BigInteger[] rs = signer.GenerateSignature(Hash(data));
      return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
    }

    public bool VerifyData(byte[] data, byte[] signature) {
      if (signature.Length != 64) return false;
      ECDsaSigner verifier = new ECDsaSigner();
      verifier.Init(false, key.Public);
      return verifier.VerifySignature(Hash(data), new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
    }

    public void Dispose() { }
  }
}
