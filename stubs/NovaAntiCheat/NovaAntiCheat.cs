// Stand-in for Nova AntiCheat (NovaAntiCheat.exe), the game guard that MineNia starts and that
// can't be had here. Built with Mono's `mcs` by the stand-in patch server and served as
// NovaAntiCheat.exe. The launcher starts it from its own folder as
//   NovaAntiCheat.exe <game folder> <run id>
// It writes its stage to <state dir>/<run id>.json ({ "stage": "..." }, replaced whole each time;
// the state dir is the launcher's, <local app data>/DraveLor/MineNia), the file GuardMonitor.Poll
// reads: "checking" while it looks for the game, "launching" while the game starts, "running" once
// it is up, then "idle" when the game exits with 0, or "failed". The game is the deployment's
// play executable (playExecutable in nova-deployment.json beside this exe) under the game folder;
// the guard exits when the game exits, with the game's exit code (1 when it could not start it).
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

static class NovaAntiCheat
{
    static string status;

    static void Stage(string stage)
    {
        string temporary = status + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, "{ \"stage\": \"" + stage + "\" }");
        if (File.Exists(status)) File.Replace(temporary, status, null);
        else File.Move(temporary, status);
    }

    static int Main(string[] args)
    {
        if (args.Length != 2 || !Regex.IsMatch(args[1], "^[0-9a-f]{32}$")) return 2;
        string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraveLor", "MineNia");
        Directory.CreateDirectory(state);
        status = Path.Combine(state, args[1] + ".json");
        Stage("checking");
        string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nova-deployment.json");
        var play = File.Exists(settings) ? Regex.Match(File.ReadAllText(settings), "\"playExecutable\"\\s*:\\s*\"([^\"]+)\"") : Match.Empty;
        string game = play.Success ? Path.Combine(args[0], play.Groups[1].Value.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)) : "";
        if (!File.Exists(game)) { Stage("failed"); return 1; }
        Stage("launching");
        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo(game) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(game) });
        }
        catch (Exception) { Stage("failed"); return 1; }
        // The game counts as up once it has stayed alive for a second.
        if (!process.WaitForExit(1000)) Stage("running");
        process.WaitForExit();
        int code = process.ExitCode;
        Stage(code == 0 ? "idle" : "failed");
        return code;
    }
}
