// Stand-in for the game client's guard (the real guard can't be had here). Built with Mono's `mcs`
// by stubs/server/generate_updater.py and served as a client file (system/guard.exe) of the client
// that declares a guard. Called as `guard.exe run --launcher-version <v>`, it appends one line with
// the time and its arguments to "guard-started.txt" beside the exe, then exits with the code that
// "guard.ini" beside the exe chooses (a line `exit_code=N`; 0 when the file or line is missing).
// The updater reads the code as GuardRunner.Decide does: 10 virtual machine, 30 untrusted server,
// 40 rejected, 70 outdated launcher, anything else allows the game.
using System;
using System.IO;

static class Guard
{
    static int Main(string[] args)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        File.AppendAllText(Path.Combine(folder, "guard-started.txt"), DateTime.UtcNow.ToString("o") + "\t" + string.Join(" ", args) + Environment.NewLine);
        if (args.Length == 0 || args[0] != "run")
        {
            Console.Error.WriteLine("usage: guard run [--launcher-version <v>]");
            return 2;
        }
        string ini = Path.Combine(folder, "guard.ini");
        if (File.Exists(ini))
        {
            foreach (string line in File.ReadAllLines(ini))
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                int code;
                if (pair.Length == 2 && pair[0].Trim() == "exit_code" && int.TryParse(pair[1].Trim(), out code))
                    return code;
            }
        }
        return 0;
    }
}
