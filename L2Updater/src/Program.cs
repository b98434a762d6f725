/*
 * Sets process-wide Windows Forms visual styles, text rendering and DPI mode before any window is
 * created.
 */
using System.Windows.Forms;
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (OperatingSystem.IsWindows()) SetProcessDPIAware();
    }
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
}
