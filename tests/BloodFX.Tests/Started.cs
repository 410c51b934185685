using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BloodFX.Example;

namespace BloodFX.Tests
{
    /// <summary>
    /// The plugin started once for the test process, through the example's path: loader folder,
    /// plugin load, first scene load, level, host on 127.0.0.1. Console lines are kept for the tests.
    /// </summary>
    internal static class Started
    {
        private static ExampleHost _host;
        private static Commands _commands;
        private static readonly StringBuilder Output = new StringBuilder();

        internal static ExampleHost Host
        {
            get
            {
                Ensure();
                return _host;
            }
        }

        internal static Commands Commands
        {
            get
            {
                Ensure();
                return _commands;
            }
        }

        /// <summary>Everything printed since the start.</summary>
        internal static string Log
        {
            get
            {
                lock (Output)
                {
                    return Output.ToString();
                }
            }
        }

        /// <summary>Runs example commands and returns what they printed.</summary>
        internal static string Run(params string[] lines)
        {
            Ensure();
            int from = Log.Length;
            foreach (string line in lines)
            {
                _commands.Run(line);
            }
            return Log.Substring(from);
        }

        internal static int Port { get; private set; }

        /// <summary>
        /// Starts the example as a client of this host in a second process, playing clientLines; once
        /// it has joined, this host plays hostLines, then keeps its frames going until the client ends.
        /// Returns the client's output.
        /// </summary>
        internal static string WithClient(string[] clientLines, params string[] hostLines)
        {
            return WithClientFrom(AppContext.BaseDirectory, clientLines, _ => Run(hostLines));
        }

        /// <summary>
        /// As WithClient, with the example started from folder (this test folder or a copy of it,
        /// e.g. with other data files), and onJoined run on this host with the client's id once it
        /// has joined.
        /// </summary>
        internal static string WithClientFrom(string folder, string[] clientLines, Action<ulong> onJoined)
        {
            Ensure();
            string example = Path.Combine(folder, "BloodFX.Example.dll");
            string root = Path.Combine(Path.GetTempPath(), "bloodfx-client-" + Guid.NewGuid().ToString("N"));
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{example}\" --client {Port} --root \"{root}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using System.Diagnostics.Process client = System.Diagnostics.Process.Start(start);
            var output = new StringBuilder();
            client.OutputDataReceived += (_, e) =>
            {
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
            };
            client.BeginOutputReadLine();
            // The new client is the id that was not there before (one that left may go meanwhile).
            var before = new List<ulong>(_host.Network.ConnectedClientsIds);
            ulong joined = 0;
            ExampleHost.Until(() =>
            {
                foreach (ulong id in _host.Network.ConnectedClientsIds)
                {
                    if (!before.Contains(id))
                    {
                        joined = id;
                        return true;
                    }
                }
                return false;
            }, 30f);
            foreach (string line in clientLines)
            {
                client.StandardInput.WriteLine(line);
            }
            client.StandardInput.Close();
            onJoined(joined);
            ExampleHost.Until(() => client.HasExited, 60f);
            client.WaitForExit();
            lock (output)
            {
                return output.ToString();
            }
        }

        /// <summary>Starts the example from folder (the test output or a copy of it) in a process of its
        /// own, with lines for its input.</summary>
        internal static System.Diagnostics.Process Example(string folder, string arguments, params string[] lines)
        {
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "dotnet", $"\"{Path.Combine(folder, "BloodFX.Example.dll")}\" {arguments}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            foreach (string line in lines)
            {
                process.StandardInput.WriteLine(line);
            }
            process.StandardInput.Close();
            return process;
        }

        /// <summary>Plays lines on a host of its own, run from folder with its loader folder at root, and
        /// returns what it printed.</summary>
        internal static string OwnHost(string folder, string root, params string[] lines)
        {
            using System.Diagnostics.Process process = Example(folder, $"--host {FreePort()} --root \"{root}\"", lines);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>A copy of the program's folder with the files that keep says yes to.</summary>
        internal static string CopyOfProgram(Func<string, bool> keep)
        {
            string folder = Path.Combine(Path.GetTempPath(), "bloodfx-program-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                if (keep(Path.GetFileName(file)))
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }
            }
            return folder;
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Ensure()
        {
            if (_host != null)
            {
                return;
            }
            Console.SetOut(new Tee(Console.Out, Output));
            ExampleHost.LayOut(Path.Combine(Path.GetTempPath(), "bloodfx-tests-" + Guid.NewGuid().ToString("N")));
            _host = new ExampleHost();
            _host.LoadPlugin();
            Port = FreePort();
            if (!_host.StartGame(true, Port))
            {
                throw new InvalidOperationException("the host did not start");
            }
            UnityEngine.EngineLoop.Frames(10);
            _commands = new Commands(_host);
        }

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _inner;
            private readonly StringBuilder _copy;

            internal Tee(TextWriter inner, StringBuilder copy)
            {
                _inner = inner;
                _copy = copy;
            }

            public override Encoding Encoding => _inner.Encoding;

            public override void Write(char value)
            {
                lock (_copy)
                {
                    _copy.Append(value);
                }
                _inner.Write(value);
            }

            public override void Write(string value)
            {
                lock (_copy)
                {
                    _copy.Append(value);
                }
                _inner.Write(value);
            }
        }
    }
}
