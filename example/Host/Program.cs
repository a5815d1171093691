// The host's part: starts the stand-in game, loads the mods, starts a world with the local player,
// then runs each console line read from standard input on the game loop and prints the console output.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

static class Program
{
    static string Meta(string _key) =>
        typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == _key).Value;

    static int Main(string[] _args)
    {
        string mods = Environment.GetEnvironmentVariable("NECRO_MODS") ?? Meta("ModsDir");
        string data = Environment.GetEnvironmentVariable("NECRO_USERDATA") ?? Meta("UserDataDir");
        SdtdConsole.Instance.OnOutput += Console.WriteLine;
        GameManager game = GameManager.StartGame(data, mods);
        game.StartWorld();

        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        bool eof = false;
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Enqueue(l); eof = true; }) { IsBackground = true }.Start();

        // Frames run in real time; after the last line the game runs on while coroutines are busy (at most 10 s).
        Stopwatch clock = Stopwatch.StartNew();
        double last = 0, idleSince = -1;
        while (!UnityEngine.Application.isQuitting)
        {
            // One line a frame, so queued lines still have game time between them.
            if (lines.TryDequeue(out string line)) { SdtdConsole.Instance.ExecuteSync(line); idleSince = -1; }
            double now = clock.Elapsed.TotalSeconds;
            game.RunFrame((float)(now - last));
            last = now;
            if (eof && lines.IsEmpty)
            {
                if (idleSince < 0) idleSince = now;
                if (now - idleSince > 0.5 && (ThreadManager.RunningCoroutines == 0 || now - idleSince > 10)) break;
            }
            Thread.Sleep(20);
        }
        return 0;
    }
}
