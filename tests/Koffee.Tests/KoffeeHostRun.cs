/*
 * Runs the example host as its own dotnet process on a written command script and returns its exit
 * code, combined output and work folder. Root is found once, by walking up from the test binaries
 * to the folder holding Koffee.sln. RunWith writes the script into a fresh temporary folder that
 * also serves as the saves folder, then waits up to five minutes. Result splits the output into
 * per-command sections at lines starting with "> ".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Koffee.Tests
{
    /// <summary>Runs the start (example/KoffeeHost) in its own process on a command script, as a player runs it.</summary>
    internal static class KoffeeHostRun
    {
        /// <summary>
        /// Set when the class is first used; if no Koffee.sln is found, that first use fails with
        /// the thrown exception.
        /// </summary>
        internal static readonly string Root = FindRoot();

        static string FindRoot()
        {
            // Walks up from the test binaries toward the filesystem root, so the nearest folder
            // holding Koffee.sln wins.
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Koffee.sln"))) return d.FullName;
            throw new InvalidOperationException("Koffee.sln not found above " + AppContext.BaseDirectory);
        }

        static string HostDll()
        {
            // The host build must match the test build; any base path without a Release folder
            // segment falls back to Debug.
            string config = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
            return Path.Combine(Root, "example", "KoffeeHost", "bin", config, "net10.0", "KoffeeHost.dll");
        }

        internal static string TempDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each run gets a folder of its
            // own.
            string dir = Path.Combine(Path.GetTempPath(), "koffee-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The host's output for the script (one command a line); the mods named are installed.</summary>
        internal static Result Run(string script, params string[] mods) => RunWith(script, new string[0], mods);

        /// <summary>The same, with more host arguments (e.g. --gamedata DIR).</summary>
        internal static Result RunWith(string script, string[] args, params string[] mods)
        {
            string dir = TempDir(), file = Path.Combine(dir, "commands.txt");
            // Lets scripts name paths inside this run's folder, such as "save $TMP/saves".
            File.WriteAllText(file, script.Replace("$TMP", dir));
            // The working directory is the repository root, so relative data paths in scripts
            // resolve.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
            info.ArgumentList.Add(HostDll());
            info.ArgumentList.Add("--saves");
            info.ArgumentList.Add(dir);
            foreach (var mod in mods) { info.ArgumentList.Add("--mod"); info.ArgumentList.Add(mod); }
            foreach (var arg in args) info.ArgumentList.Add(arg);
            info.ArgumentList.Add(file);
            using var process = Process.Start(info);
            // Standard error is drained in the background while standard output is read, so a full
            // error pipe cannot stall the host.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            // 300_000 ms is five minutes; Kill(true) also ends any child processes.
            if (!process.WaitForExit(300_000)) { process.Kill(true); throw new TimeoutException("host timed out"); }
            // Standard error is appended after all of standard output, not interleaved with it.
            return new Result(process.ExitCode, output + error.Result, dir);
        }

        internal sealed class Result
        {
            internal readonly int Code;
            internal readonly string Output, Dir;
            internal Result(int code, string output, string dir) { Code = code; Output = output; Dir = dir; }
            /// <summary>
            /// Trimming '\r' lets "\r\n" output compare like "\n" output.
            /// </summary>
            internal string[] Lines => Output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            /// <summary>The output of one command: the lines after its echo up to the next command.</summary>
            internal string After(string command)
            {
                var lines = Lines;
                // Takes the last run of the command; a command that never ran yields "".
                int i = Array.FindLastIndex(lines, l => l == "> " + command);
                return i < 0 ? "" : string.Join("\n", lines.Skip(i + 1).TakeWhile(l => !l.StartsWith("> ")));
            }
            /// <summary>The outputs of every run of the command, in order.</summary>
            internal string[] Each(string command)
            {
                var lines = Lines;
                return Enumerable.Range(0, lines.Length).Where(i => lines[i] == "> " + command)
                    .Select(i => string.Join("\n", lines.Skip(i + 1).TakeWhile(l => !l.StartsWith("> ")))).ToArray();
            }
            /// <summary>The run did every command and logged no error.</summary>
            internal void AssertClean()
            {
                Xunit.Assert.Equal(0, Code);
                Xunit.Assert.DoesNotContain("[error]", Output);
            }
            public override string ToString() => Output;
        }
    }
}
