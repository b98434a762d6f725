// Stand-in for the game client (the real game can't be had here). Built with Mono's `mcs` by the
// stand-in server's generators and served as the client's executable (l2.exe and the like).
// Each start appends one line to "game-started.txt" beside the exe: the time, the working folder
// and the arguments, so a run or a test can read that the game was started and how. It then stays
// up for GAME_STAND_IN_SECONDS seconds (default 3), the way a game keeps running, and exits 0.
using System;
using System.IO;
using System.Threading;

static class Game
{
    static int Main(string[] args)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-started.txt");
        File.AppendAllText(log, DateTime.UtcNow.ToString("o") + "\t" + Environment.CurrentDirectory + "\t" + string.Join(" ", args) + Environment.NewLine);
        int seconds;
        if (!int.TryParse(Environment.GetEnvironmentVariable("GAME_STAND_IN_SECONDS"), out seconds))
            seconds = 3;
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        return 0;
    }
}
