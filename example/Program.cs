// Start: dotnet run --project example -- [--host PORT | --client PORT] [--root DIR] [COMMAND_FILE]
// Without a command file the commands come from stdin.
using System;
using System.IO;
using UnityEngine;

namespace BloodFX.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Hosting is the default, and --client switches to joining. Any argument that is not
            // an option becomes the command file, with the last one winning.
            bool host = true;
            int port = 7777;
            string root = Path.Combine(Environment.CurrentDirectory, "example-run");
            string commandFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // An option's value is the next argument. A missing or non-numeric value
                    // throws before the game starts.
                    case "--host": port = int.Parse(args[++i]); break;
                    case "--client": host = false; port = int.Parse(args[++i]); break;
                    case "--root": root = args[++i]; break;
                    default: commandFile = args[i]; break;
                }
            }

            // Lays out the run directory before the host is created, and loads the plugin before
            // the network session starts.
            ExampleHost.LayOut(root);
            var game = new ExampleHost();
            game.LoadPlugin();
            if (!game.StartGame(host, port))
            {
                Console.Error.WriteLine($"could not {(host ? "host" : "join")} on 127.0.0.1:{port}");
                return 1;
            }
            EngineLoop.Frames(10);
            var commands = new Commands(game);
            TextReader input = commandFile != null ? new StreamReader(commandFile) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                // A failing command prints its message, and the loop moves on to the next line.
                try
                {
                    commands.Run(line);
                }
                catch (Exception exception)
                {
                    Console.WriteLine("command failed: " + exception.Message);
                }
                // One frame is pumped after every line, failed or not, so even commands that
                // return at once let the game advance.
                EngineLoop.Frame();
            }
            // Reached at the end of input, from either stdin or the file.
            game.Network.Shutdown();
            return 0;
        }
    }
}
