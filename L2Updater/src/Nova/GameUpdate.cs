/*
 * Describes an offered build with its manifest hash, download size and file count, plus the error
 * raised when a published update changed.
 */
using System.IO;

namespace Nova;

public sealed record GameUpdateOffer(string Build, string ManifestSha256);

public sealed record GameInstallOffer(GameUpdateOffer Release,
    long DownloadBytes, int FileCount);

public sealed class GameUpdateChangedException : IOException
{
    public GameUpdateChangedException() : base("The published game update changed. " +
        "Check for the latest update.") { }
}
