/*
 * Installs release settings from the app folder and then runs the launcher window; any failure in
 * either step shows only its message.
 */
using System.Windows.Forms;

namespace MineNia;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        try
        {
            PublicRelease.InstallConfiguration(AppContext.BaseDirectory);
            Application.Run(new Launcher());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "DraveLor");
        }
    }
}
