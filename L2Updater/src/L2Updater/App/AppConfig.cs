using System;
using System.Linq;

namespace L2Updater.App;

/// <summary>
/// App identity and the pinned signing keys.
/// </summary>
internal static class AppConfig
{
    /// <summary>
    /// The update source for this client area. Shipped in the build so the client
    /// cannot be redirected to an attacker manifest.
    /// </summary>
    public const string DefaultManifestUrl = "https://updates.example/updater/manifest.json";

    /// <summary>
    /// The version this build IS: the assembly version (major.minor.build), or "?" when
    /// the assembly carries no version.
    /// </summary>
    public static string BuildVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";

    /// <summary>
    /// Pinned public keys (DER SubjectPublicKeyInfo, Base64) that manifests must be signed
    /// with. NEVER remove an entry once shipped: older clients keep trusting pinned keys,
    /// which is how we rotate — pin both old and new during an overlap so ONE build can
    /// still verify manifests from both, then drop the old key in a later release.
    /// </summary>
    public static readonly string[] TrustedKeys =
    {
        // Area-1 key.
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmYpYFsND7/qmyX2bbs2r7arquuwcj85pFIZmklnZqFVdTVz2QPjfp+xgJrr9Vjm9jHLcfuKcKLU3e/y3qshQIQ==",
        // Area-2 key — shipped in the SAME build as the area-1 key so a build can verify
        // manifests signed under either key.
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjUBHcruaplgpTCi3EfHtYPeXmS7iwFRm36GFGYpybVrUQlycQbeyiM/2KKMm21q4w4oeKRWKOAgK2oHUxtfjfA==",
    };

    /// <summary>
    /// Decodes every pinned key on each call into fresh arrays, so callers may modify the result
    /// without touching TrustedKeys. A malformed Base64 entry throws FormatException here, failing
    /// the whole set rather than skipping one key. Order matches TrustedKeys, and an empty
    /// TrustedKeys yields an empty array, leaving no key a manifest signature could match.
    /// </summary>
    public static byte[][] TrustedKeyBytes() =>
        TrustedKeys.Select(Convert.FromBase64String).ToArray();
}
