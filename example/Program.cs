// The start: loads the plug-ins through the BepInEx stand-in, wakes the game's world and reads
// typed lines, as the game and its player would. Options: -nographics, --mods pov,kvist,drawers.
using System;
using System.Linq;

namespace PritaNex.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int m = Array.IndexOf(args, "--mods");
            string[] mods = m >= 0 && m + 1 < args.Length ? args[m + 1].Split(',', StringSplitOptions.RemoveEmptyEntries) : new string[0];
            var world = World.Start(mods, args.Contains("-nographics"));
            Console.WriteLine("Ready. Type a console command or: wait, put, chests, use, altuse, hover, ui, click, key, move, quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                try
                {
                    if (!world.Execute(line)) break;
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
                {
                    Console.WriteLine("Can't run that line: " + ex.Message);
                }
            }
            world.Quit();
        }
    }
}
