/*
 * Describes a server file list and its per-file entries, an error that names files the patch could
 * not overwrite, and a staged update. The staged update ties a game folder to its release offer
 * and manifest and carries per-path bookkeeping.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nova;

public record PatchFile(string Path, long Size, string Sha256, Uri Url);
public record Manifest(string Version, DateTime GeneratedAtUtc, PatchFile[] Files);

/// <summary>Files that could not be overwritten because the game (or DX9 overlay) is holding them open. These must
/// be left in place otherwise — moving a DLL out from under a running client unloads it, which has just the same
/// effect as crashing it — so the patch carries on rather than aborting, and the launcher tells the user plainly
/// what to do about them instead of retrying a file nothing can unlock.</summary>
public sealed class GameFilesNeedRepairException(IReadOnlyList<string> paths)
    : IOException("Game files are out of date and could not be saved: " + string.Join(", ", paths)
                  + ". Close the game (any windowed/overlay mode too) and run the launcher again.")
{
    /// <summary>
    /// Holds only the first failing path, or an empty string when the list is empty; the full list
    /// appears in Message.
    /// </summary>
    public string RelativePath { get; } = paths.Count > 0 ? paths[0] : "";
}

internal sealed class StagedGameUpdate(string root, GameUpdateOffer release, Manifest manifest)
{
    public string Root { get; } = root;
    public GameUpdateOffer Release { get; } = release;
    internal Manifest Manifest { get; } = manifest;
    /// <summary>
    /// Read once, at construction, so later changes to the folder do not alter it.
    /// </summary>
    internal long FolderCreated { get; } = Directory.GetCreationTimeUtc(root).Ticks;
    /// <summary>
    /// Both dictionaries compare keys ignoring case, as Windows paths do, so "Data\A.dll" and
    /// "data\a.dll" share one entry.
    /// </summary>
    internal Dictionary<string, long> Unchanged { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<string, string> Transfers { get; } = new(StringComparer.OrdinalIgnoreCase);
}
