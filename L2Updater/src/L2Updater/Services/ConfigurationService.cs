/*
 * Places an ini file from the program's embedded resources into a given system folder and removes
 * it again on Dispose. Initialize creates the folder if needed and force-deletes both the local
 * copy and the same-named file under the default Program Files (x86) Lineage II system folder. It
 * then writes the resource bytes fresh. Any failure is rethrown wrapped with the ini name.
 * ForceDeleteFile clears attributes and tries the Win32 DeleteFile before the .NET calls, and it
 * reports the outcome as a bool instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace L2Updater.Services
{
    public class ConfigurationService : IDisposable
    {
        private readonly string _systemFolder;
        private bool _disposed;
        private const string INI_FILENAME = "l2.ini";
        private const string EMBEDDED_INI_PATH = "L2Updater.ini.l2.ini";

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeleteFile(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetFileAttributes(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetFileAttributes(string lpFileName, int fileAttributes);

        public ConfigurationService(string systemFolder)
        {
            _systemFolder = systemFolder ?? throw new ArgumentNullException(nameof(systemFolder));
        }

        /// <summary>
        /// GetFileAttributes returns -1 for a missing path, so attributes are reset only on an
        /// existing file. If DeleteFile fails and the file still exists, File.Delete runs, and any
        /// exception it throws turns into false. Returns true whenever the file is gone afterwards,
        /// including when it never existed.
        /// </summary>
        private bool ForceDeleteFile(string path)
        {
            try
            {
                // Remove read-only attribute using Windows API
                if (GetFileAttributes(path) != -1)
                {
                    SetFileAttributes(path, (int)FileAttributes.Normal);
                }

                // Try P/Invoke delete first
                if (DeleteFile(path))
                    return true;

                // Fallback to .NET methods
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    return true;
                }
                return !File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        private byte[] GetSecuredIniContent()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EMBEDDED_INI_PATH))
            {
                if (stream == null)
                {
                    // Raised when the resource name is not in the assembly manifest. Initialize
                    // wraps it like any other failure.
                    throw new FileNotFoundException("l2.ini not found in resources");
                }

                // Copied as bytes: the secured ini is binary, which a text decode and re-encode
                // would corrupt.
                using (var content = new MemoryStream())
                {
                    stream.CopyTo(content);
                    return content.ToArray();
                }
            }
        }

        public void Initialize()
        {
            try
            {
                if (!Directory.Exists(_systemFolder))
                {
                    Directory.CreateDirectory(_systemFolder);
                }

                string iniPath = Path.Combine(_systemFolder, INI_FILENAME);
                // Built from the Program Files (x86) special folder, so it points at the default
                // install location whatever folder was passed to the constructor.
                string originalIniPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "NCsoft", "Lineage II", "system", INI_FILENAME);

                // Delete both files with force delete
                ForceDeleteFile(iniPath);
                // Both return values are ignored. A file left behind is then either overwritten by
                // WriteAllBytes or makes it throw.
                ForceDeleteFile(originalIniPath);

                // Get protected INI content
                byte[] iniContent = GetSecuredIniContent();

                // Write fresh copy
                File.WriteAllBytes(iniPath, iniContent);
                File.SetAttributes(iniPath, FileAttributes.Normal);

                if (!File.Exists(iniPath))
                {
                    throw new Exception($"Failed to write {INI_FILENAME} to {iniPath}");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a missing resource, is rethrown as a plain Exception
                // with the original kept as the inner exception.
                throw new Exception($"Failed to initialize {INI_FILENAME}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Deletes only the copy in the system folder, not the path under Program Files. The
        /// _disposed flag turns repeated calls into no-ops.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                try
                {
                    string iniPath = Path.Combine(_systemFolder, INI_FILENAME);
                    ForceDeleteFile(iniPath);
                }
                catch
                {
                    // Ignore cleanup errors
                }
                _disposed = true;
            }
        }
    }
}
