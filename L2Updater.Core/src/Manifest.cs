namespace L2Updater.Core;

/// <summary>
/// manifest.json целиком — описание всего, что лаунчер умеет обновлять.
/// </summary>
public sealed record Manifest(
    int Format,
    string KeyId,
    long Serial,
    DateTimeOffset IssuedAt,
    UpdaterInfo? Updater,
    IReadOnlyList<ClientInfo> Clients,
    Links? Links,
    string? NewsUrl,
    string? StatusUrl,
    DateTimeOffset? ExpiresAt = null);
