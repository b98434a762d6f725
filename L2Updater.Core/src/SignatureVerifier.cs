using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace L2Updater.Core;

/// <summary>
/// Checks detached ECDSA P-256 / SHA-256 signatures against a set of trusted public keys. A key is named by its
/// key id: the first 8 bytes of the SHA-256 of its DER SubjectPublicKeyInfo, as 16 lowercase hex characters. The
/// signature is the DER (ASN.1 SEQUENCE of r, s) encoding, as it is served at <c>&lt;url&gt;.sig</c>. Verification
/// runs in managed code (BouncyCastle), as Mono has no ECDSA.
/// </summary>
public sealed class SignatureVerifier {
    private readonly List<(string KeyId, AsymmetricKeyParameter Key)> _keys = new();

    /// <summary>Initializes a new instance of the <see cref="SignatureVerifier"/> class.</summary>
    /// <param name="trustedKeys">DER SubjectPublicKeyInfo of each trusted ECDSA P-256 key.</param>
    /// <exception cref="ArgumentException">A key is not an EC public key.</exception>
    public SignatureVerifier(byte[][] trustedKeys) {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        foreach (byte[] der in trustedKeys) {
            if (PublicKeyFactory.CreateKey(der) is not ECPublicKeyParameters key) {
                throw new ArgumentException("A trusted key is not an EC public key.", nameof(trustedKeys));
            }

            _keys.Add((KeyIdOf(der), key));
        }
    }

    /// <summary>The key id of a public key: first 8 bytes of SHA-256 over its DER, lowercase hex.</summary>
    /// <param name="publicKeyDer">DER SubjectPublicKeyInfo.</param>
    /// <returns>16 lowercase hex characters.</returns>
    private static string KeyIdOf(byte[] publicKeyDer) {
        return Convert.ToHexString(SHA256.HashData(publicKeyDer))[..16].ToLowerInvariant();
    }

    /// <summary>Finds the trusted key that signed <paramref name="data"/>.</summary>
    /// <param name="data">Signed bytes, exactly as served.</param>
    /// <param name="signature">DER-encoded ECDSA signature over the SHA-256 of <paramref name="data"/>.</param>
    /// <returns>The key id of the trusted key whose signature it is, or null when no trusted key signed it.</returns>
    public string? Verify(byte[] data, byte[] signature) {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(signature);
        foreach ((string keyId, AsymmetricKeyParameter key) in _keys) {
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(false, key);
            signer.BlockUpdate(data, 0, data.Length);
            // a signature that is not DER at all is refused by BouncyCastle as not verifying
            if (signer.VerifySignature(signature)) {
                return keyId;
            }
        }

        return null;
    }
}
