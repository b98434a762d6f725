/*
 * Derives kernel job object names from a normalized game folder path, with an optional slot
 * suffix, and asks Windows whether the current process belongs to such a job. CurrentSlot probes
 * the job of each occupied slot in turn, and ContainsCurrentProcess probes the name without a
 * slot.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Nova;

/// <summary>Derives the per-folder job object names and tests whether the current process belongs to one.</summary>
internal static class GuardJobIdentity
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeFileHandle OpenJobObjectW(uint access, bool inherit, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsProcessInJob(nint process, SafeFileHandle job, out bool belongs);

    internal static string Name(string gameRoot)
    {
        // Normalizing first gives every spelling of one folder the same name: "c:\game\" becomes
        // "C:\GAME" after GetFullPath, trimming and upper-casing, the same as "C:\Game". The
        // Local\ prefix keeps the job in the current session's namespace.
        string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot)).ToUpperInvariant();
        return "Local\\L2Nova.MineNia." + Local.Digest(path);
    }

    /// <summary>
    /// Slot 2 yields the base name followed by ".2".
    /// </summary>
    internal static string Name(string gameRoot, int slot) => Name(gameRoot) + "." + slot;

    /// <summary>
    /// Returns the first occupied slot whose job holds this process, or null when none does; an
    /// access error from any probe propagates rather than being skipped.
    /// </summary>
    internal static int? CurrentSlot(string gameRoot)
    {
        foreach ((int slot, string _) in GameInstance.OccupiedSlotFiles(gameRoot))
            if (IsMember(Name(gameRoot, slot))) return slot;
        return null;
    }

    /// <summary>Tests the legacy address-bound job independently of the currently occupied slot.</summary>
    internal static bool ContainsCurrentProcess(string gameRoot) => IsMember(Name(gameRoot));

    private static bool IsMember(string jobName)
    {
        using SafeFileHandle job = OpenJobObjectW(4, false, jobName); // JOB_OBJECT_QUERY
        if (job.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            if (error == 2) return false; // the derived job name is absent; ERROR_ACCESS_DENIED is not inferred as absence
            throw new System.ComponentModel.Win32Exception(error);
        }
        // Handle value -1 is the current-process pseudo-handle, so no handle has to be opened or
        // closed; the parameterless Win32Exception reads the error that SetLastError preserved.
        if (!IsProcessInJob((nint)(-1), job, out bool belongs)) throw new System.ComponentModel.Win32Exception();
        return belongs;
    }
}
