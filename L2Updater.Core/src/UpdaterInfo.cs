namespace L2Updater.Core;

/// <summary>
/// Обновление самого лаунчера, описанное в manifest.
/// </summary>
public sealed record UpdaterInfo(string Version, string Url, string Sha256, long Size);
