using System;
using System.IO;
using System.Linq;

namespace Host
{
    /// <summary>
    /// Starts the game with the plug-in: `Host [script] [--mod name]...`. With no script the
    /// commands come from standard input, one a line.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var mods = args.SkipWhile(a => a != "--mod").Where(a => a != "--mod").ToList();
            string script = args.TakeWhile(a => a != "--mod").FirstOrDefault();
            var game = new Game();
            try
            {
                game.Start(Path.Combine(AppContext.BaseDirectory, "config"), mods);
            }
            catch (ArgumentException ex)
            {
                System.Console.WriteLine($"error: {ex.Message}");
                return;
            }
            using TextReader input = script != null ? File.OpenText(script) : System.Console.In;
            game.Run(input);
        }
    }
}
