using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElementalKingdoms.util;
using GameServerStandIn;
using Xunit;

// The tests share the model's static lists and the working folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElementalKingdoms.Tests
{
    /// <summary>
    /// Starts the program as its README does, `mono ElementalKingdoms.exe ...` in a working folder
    /// of its own, reaching a fresh game server stand-in on a free port through http_proxy.
    /// </summary>
    public class Harness : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly GameServer Server = new GameServer(0);
        public readonly string Dir = NewFolder();

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ek-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "cache"));
            return dir;
        }

        /// <summary>Runs the program, checks its exit code and returns what it printed.</summary>
        public string Run(int exitCode, params string[] args)
        {
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Bin, "ElementalKingdoms.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Server.Port;
            info.EnvironmentVariables["HOME"] = Path.Combine(Dir, "home");
            // texconv.exe, which the program writes into its working folder, finds Pfim here.
            info.EnvironmentVariables["MONO_PATH"] = Bin;
            using (Process p = Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                Assert.True(exitCode == p.ExitCode, string.Format("exit {0}: {1}", p.ExitCode, output));
                return output;
            }
        }

        public void Dispose()
        {
            Server.Stop();
        }

        /// <summary>
        /// Puts the stand-in's game data files where ServerCommunicator saves them, in a new working
        /// folder, and loads them with JsonLoader.
        /// </summary>
        public static void LoadGameData()
        {
            string dir = NewFolder();
            foreach (var file in new[] { "cards:cards", "skills:skills", "runes:allrunes", "mapstages:mapstages", "league:leagueinfo" }.Select(x => x.Split(':')))
            {
                File.Copy(Path.Combine(Bin, "data", file[0] + ".json"), Path.Combine(dir, "cache", file[1] + ".json"));
            }
            Directory.SetCurrentDirectory(dir);
            JsonLoader.LoadCards();
            JsonLoader.LoadSkills();
            JsonLoader.LoadRunes();
            JsonLoader.LoadMapstages();
            JsonLoader.LoadLeague();
        }
    }
}
