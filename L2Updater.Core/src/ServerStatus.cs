namespace L2Updater.Core;

/// <summary>
/// Online/offline, and (when the server publishes it) the player count.
/// Keyed by the server id from the status file; null when the entry has none.
/// </summary>
public sealed record ServerStatus(
    string Id,
    string Name,
    bool Online,
    int? Players);
