// The start: does the host program's part and no more. It loads the plug-in and the mods named on its command line (as
// a player installs them), reads the GameData folders, starts the main menu, then runs the player's typed commands,
// one a line, from a file or standard input.
//   dotnet run --project example/KoffeeHost -- [--mod NAME]... [--gamedata DIR]... [--saves DIR] [COMMAND-FILE]
using System;
using System.Collections.Generic;
using System.IO;

namespace KoffeeHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var mods = new List<string>();
            var gameData = new List<string>();
            string file = null, saves = Path.Combine(Path.GetTempPath(), "KoffeeHost");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--mod" && i + 1 < args.Length) mods.Add(args[++i]);
                else if (args[i] == "--saves" && i + 1 < args.Length) saves = args[++i];
                else if (args[i] == "--gamedata" && i + 1 < args.Length) gameData.Add(args[++i]);
                else file = args[i];
            }
            var host = new Host(Console.Out, mods, saves, gameData);
            host.Start();
            var input = file == null ? Console.In : new StreamReader(file);
            string line;
            while ((line = input.ReadLine()) != null)
                if (!host.Execute(line)) break;
            host.Stop();
            return host.Failures == 0 ? 0 : 1;
        }
    }
}
