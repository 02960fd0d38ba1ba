/*
 * Starts the example program as a separate dotnet process for every Run and returns what it
 * printed, so each run loads its settings and looks up EVE afresh. Each Game owns one root folder
 * inside a folder shared by the whole test run, and only that shared folder is deleted, when the
 * test process exits. A test can therefore write a settings file, run, and run again on the same
 * Game to see what the first run saved. Count, InOrder and States then search the captured output
 * line by line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Xunit;

namespace VolumetricsPerformance.Tests
{
    // Runs the example in a fresh process, since the add-on loads its settings and EVE once a game.
    internal sealed class Game
    {
        // One folder a test run, removed when the run ends.
        private static readonly string RunFolder = Path.Combine(Path.GetTempPath(), "vp-tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Deleting the shared folder at process exit removes every Game's root at once. Until then
        /// a Game's files stay, which the save-and-read-back test depends on.
        /// </summary>
        static Game()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                if (Directory.Exists(RunFolder))
                {
                    Directory.Delete(RunFolder, true);
                }
            };
        }

        /// <summary>
        /// The root is not created here. Only WriteSettings creates folders, so a plain Run passes
        /// the example a path that may not exist yet.
        /// </summary>
        internal readonly string Root = Path.Combine(RunFolder, Guid.NewGuid().ToString("N"));

        internal string PluginData { get { return Path.Combine(Root, "GameData", "VolumetricsPerformance", "PluginData"); } }

        internal string SettingsFile { get { return Path.Combine(PluginData, "settings.cfg"); } }

        internal void WriteSettings(string text)
        {
            Directory.CreateDirectory(PluginData);
            File.WriteAllText(SettingsFile, text);
        }

        internal string Run(string commands, bool eve = true)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VolumetricsPerformance.Example.dll"));
            start.ArgumentList.Add(Root);
            if (!eve)
            {
                start.ArgumentList.Add("--no-eve");
            }
            using (Process process = Process.Start(start))
            {
                // Commands are written as "; "-separated text, so "scene FLIGHT; state" reaches
                // the example as two lines. Closing stdin ends the script so the example can exit.
                // Reading all output before WaitForExit keeps a full output pipe from blocking
                // both processes.
                process.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        internal static int Count(string output, string text)
        {
            // Counts matching lines, not occurrences: a line holding the text twice counts once.
            return output.Split('\n').Count(line => line.Contains(text));
        }

        // Each text must appear on a line after the line of the one before it.
        internal static void InOrder(string output, params string[] texts)
        {
            List<string> lines = output.Split('\n').ToList();
            int at = -1;
            foreach (string text in texts)
            {
                // The search starts after the previous match. A missing text gives -1, and two
                // texts on the same line also fail, since the second one is looked for only on
                // later lines.
                int next = lines.FindIndex(at + 1, line => line.Contains(text));
                Assert.True(next > at, "not found in order: " + text + "\n" + output);
                at = next;
            }
        }

        // The layer lines of each state command, in order.
        internal static List<string[]> States(string output)
        {
            List<string[]> states = new List<string[]>();
            // Skipping the piece before the first "> state" gives one block for each state
            // command. Each block runs to the next state command, so the filter keeps only layer,
            // lightning and icon lines.
            foreach (string block in output.Split("> state").Skip(1))
            {
                states.Add(block.Split('\n').Where(line => line.StartsWith("layer ") || line.StartsWith("lightning ") || line.StartsWith("button: icon")).ToArray());
            }
            return states;
        }
    }
}
