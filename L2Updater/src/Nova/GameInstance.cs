/*
 * Coordinates several game copies started from one install folder through Windows file-sharing
 * locks in the local state folder. Each copy holds the folder's lock file with shared read access
 * and claims the lowest free numbered slot lock exclusively. A per-folder startup lock then lets
 * only one copy start at a time, until that copy takes its slot's ready lock. Running and ready
 * copies are counted by probing which lock files are held, because a file opened without sharing
 * refuses any further open. Callers acquire an instance, wait for the startup turn, mark it ready,
 * and dispose it to release every lock.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Nova;

internal sealed class GameInstance : IDisposable
{
    /// <summary>
    /// The folder lease's file name also names the startup lock, and the slot lease's name names
    /// the ready lock.
    /// </summary>
    private readonly FileStream folderLease;
    private readonly FileStream slotLease;
    private FileStream? startupLease;
    private FileStream? readyLease;
    internal int Slot { get; }
    internal string TicketPath { get; }
    internal bool IsReady => readyLease is not null;
    private GameInstance(FileStream folder, FileStream slot, int index, string ticket)
    {
        folderLease = folder;
        slotLease = slot;
        Slot = index;
        TicketPath = ticket;
    }

    /// <summary>
    /// Gives the slot's session file, such as key.2.session.json, kept under the state folder;
    /// negative slots are rejected.
    /// </summary>
    internal static string Ticket(string root, int slot)
    {
        if (slot < 0)
            throw new ArgumentOutOfRangeException(nameof(slot));
        return Local.Under(Local.StateDir,
            Local.FolderKey(root) + "." + slot + ".session.json");
    }

    /// <summary>
    /// The low 16 bits of HResult carry the Win32 error code; 32 is the sharing violation raised
    /// when another handle holds the file without compatible sharing.
    /// </summary>
    internal static bool IsSharingViolation(IOException error) =>
        (error.HResult & 0xFFFF) == 32;

    /// <summary>
    /// Shared read lets every copy of one install hold this file at once, while any exclusive open
    /// fails as long as one copy holds it.
    /// </summary>
    internal static FileStream ShareFolder(string root)
    {
        Directory.CreateDirectory(Local.StateDir);
        return new FileStream(Local.Under(Local.StateDir, Local.FolderKey(root) + ".lock"),
            FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
    }

    internal static (int Total, int Ready) Inspect(string root)
    {
        var total = 0;
        var ready = 0;
        foreach (var (_, file) in OccupiedSlotFiles(root))
        {
            total++;
            // Appending ".ready" to "key.3.lock" gives "key.3.lock.ready", the same name
            // TryMarkReady builds from the slot lock.
            if (IsHeld(Local.Under(Local.StateDir, file + ".ready"))) ready++;
        }
        return (total, ready);
    }

    internal static IEnumerable<(int Slot, string File)> OccupiedSlotFiles(string root)
    {
        var prefix = Local.FolderKey(root) + ".";
        if (!Directory.Exists(Local.StateDir))
            yield break;
        foreach (var path in Directory.EnumerateFiles(Local.StateDir, prefix + "*.lock"))
        {
            var name = Path.GetFileName(path);
            // Guards the slicing below: with prefix "k." the name "k..lock" is exactly prefix plus
            // suffix and would leave empty text.
            if (name.Length <= prefix.Length + ".lock".Length ||
                !name.StartsWith(prefix, StringComparison.Ordinal) ||
                !name.EndsWith(".lock", StringComparison.Ordinal))
                continue;
            var text = name[prefix.Length..^".lock".Length];
            // Only canonical non-negative decimals count: "3" passes, "03" fails the round-trip
            // check, and slot files nobody holds are ignored.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var slot) ||
                slot < 0 || text != slot.ToString(CultureInfo.InvariantCulture) ||
                !IsHeld(Local.Under(Local.StateDir, name)))
                continue;
            yield return (slot, name);
        }
    }

    /// <summary>
    /// An open with the widest sharing succeeds unless another handle denies it, so a sharing
    /// violation means some process holds the lock and a missing file means nobody does; other IO
    /// errors propagate.
    /// </summary>
    private static bool IsHeld(string path)
    {
        try
        {
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (IOException error) when (IsSharingViolation(error)) { return true; }
    }

    /// <summary>
    /// Copies of the same install wait on one startup file, polling every 250 ms and giving up
    /// after three minutes; the lease stays held until TryMarkReady or Dispose.
    /// </summary>
    internal async Task WaitForStartupTurn(CancellationToken cancellation = default)
    {
        var path = Local.Under(Local.StateDir, Path.GetFileName(folderLease.Name) + ".startup");
        var waiting = Stopwatch.StartNew();
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                startupLease = new FileStream(path, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                return;
            }
            catch (IOException error) when (IsSharingViolation(error))
            {
                if (waiting.Elapsed >= TimeSpan.FromMinutes(3))
                    throw new IOException("The other game is still starting. Check its " +
                        "window before opening another game.", error);
                await Task.Delay(250, cancellation);
            }
        }
    }

    /// <summary>
    /// Takes the ready lock first and only then frees the startup lock for the next copy. If the
    /// ready lock cannot be opened, the startup lock stays held and the call can be retried. Throws
    /// unless WaitForStartupTurn has succeeded.
    /// </summary>
    internal void TryMarkReady()
    {
        if (IsReady) return;
        if (startupLease is null) throw new InvalidOperationException("Missing game startup lease.");
        try
        {
            var name = Path.GetFileName(slotLease.Name) + ".ready";
            var path = Local.Under(Local.StateDir, name);
            readyLease = new FileStream(path, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        startupLease.Dispose();
        startupLease = null;
    }

    /// <summary>
    /// For example, slot 0 with kind "claim" gives key.0.claim.owner.
    /// </summary>
    internal static string OwnerRecord(string root, int slot, string kind) =>
        Local.Under(Local.StateDir, $"{Local.FolderKey(root)}.{slot}.{kind}.owner");

    /// <summary>
    /// A slot counts as taken outside the launcher when its ini file exists in the game's system
    /// folder without a matching owner record; slot 2, for example, checks both NovaLaunch3.ini and
    /// NovaSlot3.ini.
    /// </summary>
    private static bool HasUnmanagedFile(string root, string system, int slot)
    {
        bool Occupied(string name, string kind)
        {
            var path = Local.Under(root, Local.Relative(Path.Combine(system, name)));
            return File.Exists(path) && !File.Exists(OwnerRecord(root, slot, kind));
        }
        // Checked arithmetic makes int.MaxValue throw instead of wrapping to a negative number.
        var oneBased = checked(slot + 1);
        return Occupied($"NovaLaunch{oneBased}.ini", "claim") ||
            oneBased > 2 && Occupied($"NovaSlot{oneBased}.ini", "profile");
    }

    /// <summary>
    /// Walks slots from 0 upward and returns the first whose lock opens exclusively and, when a
    /// play executable is given, has no unmanaged ini files. The shared folder lock is opened first
    /// and handed to the instance, or released on any failure. The loop ends only on success, an
    /// error, or overflow of the checked index.
    /// </summary>
    internal static GameInstance Acquire(string root, string? playExecutable = null)
    {
        Directory.CreateDirectory(Local.StateDir);
        var key = Local.FolderKey(root);
        // GetDirectoryName gives null for a root or empty path, which is rejected here.
        var system = playExecutable is null ? null : Path.GetDirectoryName(playExecutable)
            ?? throw new InvalidDataException("Missing game system path.");
        var folder = ShareFolder(root);
        try
        {
            for (var index = 0; ; index = checked(index + 1))
            {
                var slotPath = Local.Under(Local.StateDir, key + "." + index + ".lock");
                var ticket = Ticket(root, index);
                try
                {
                    var slot = new FileStream(slotPath, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                    try
                    {
                        if (system is not null && HasUnmanagedFile(root, system, index))
                        {
                            // Releasing the lock before moving on leaves the skipped slot unheld,
                            // so probes do not count it as running.
                            slot.Dispose();
                            continue;
                        }
                    }
                    catch { slot.Dispose(); throw; }
                    return new(folder, slot, index, ticket);
                }
                catch (IOException error) when (IsSharingViolation(error)) { }
            }
        }
        catch { folder.Dispose(); throw; }
    }

    /// <summary>
    /// Releases the locks in the reverse order they were taken: ready, startup, slot, then the
    /// shared folder lock.
    /// </summary>
    public void Dispose()
    {
        readyLease?.Dispose();
        startupLease?.Dispose();
        slotLease.Dispose();
        folderLease.Dispose();
    }
}
