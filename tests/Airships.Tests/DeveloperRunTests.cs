/*
 * Runs the example program in a child dotnet process with developer flags and checks the refusals
 * it prints. The smoke test must refuse once outside the QA world, after ship registration and
 * with no pass, fail or autostart line. Autostart must refuse a wrong flag set or a backup
 * manifest it cannot verify, printing its refusal exactly once and never arming. One test drives
 * LocalSmokeChecks in-process to show it waits for the local player, and that a second player
 * makes the runtime scope invalid.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    /// <summary>
    /// The developer runs read the process's own command line, so they are started as the example
    /// with the flags, in a child process whose output is read back.
    /// </summary>
    public class DeveloperRunTests
    {
        /// <summary>
        /// Prefix of the smoke test's refusal. Tests count it as an escaped regex so each run
        /// prints it exactly once.
        /// </summary>
        private const string Refused = "LOCAL QA refused: ";
        private const string AutostartRefused = "LOCAL QA AUTOSTART REFUSED: ";

        [Fact]
        public void SmokeTestStartsWithThePlayerAndRefusesOnceOutsideTheQaWorld()
        {
            // Three seconds of frames give the smoke check many frames in which it could refuse
            // again.
            string output = Example("--seconds", "3", "-airships-smoke-test");
            Assert.Contains("Ran 3 s of frames.", output);
            Assert.Single(Regex.Matches(output, Regex.Escape(Refused)));
            Assert.Contains(Refused + "world is not the healthy, existing local QA copy", output);
            // The refusal follows the ship registration line, so the check runs only after the
            // ships exist.
            Assert.True(output.IndexOf("Registered Skitalets and Caravan", StringComparison.Ordinal) < output.IndexOf(Refused, StringComparison.Ordinal));
            Assert.DoesNotContain("LOCAL QA PASS", output);
            Assert.DoesNotContain("LOCAL QA FAIL", output);
            Assert.DoesNotContain("LOCAL QA AUTOSTART", output);
        }

        [Fact]
        public void AutostartRefusesAllButItsExactFlagsAndAVerifiedDriveLetterBackup()
        {
            string manifest = Path.Combine(Path.GetTempPath(), "airships-qa-" + Environment.ProcessId + ".tsv");
            // A real manifest line: a 64-character hash, a tab, then this file's own path twice.
            File.WriteAllText(manifest, new string('0', 64) + "\t" + manifest + "\t" + manifest + "\n");
            try
            {
                // The smoke-test flag is missing, so the flag count is refused first.
                AssertRefused("autostart requires exactly one explicit smoke-test flag", "-airships-qa-autostart", "-airships-qa-backup-manifest", manifest);
                // The manifest flag has no value after it.
                AssertRefused("backup manifest path is missing", "-airships-qa-autostart", "-airships-smoke-test", "-airships-qa-backup-manifest");
                // A "+connect" argument asks to join a network game, which autostart refuses.
                AssertRefused("network joining or a different save root was requested", "-airships-qa-autostart", "-airships-smoke-test",
                    "-airships-qa-backup-manifest", @"C:\qa\manifest.tsv", "+connect");
                // A well-formed path that does not exist on this machine.
                AssertRefused("backup manifest does not exist", "-airships-qa-autostart", "-airships-smoke-test", "-airships-qa-backup-manifest", @"C:\qa\manifest.tsv");
                // A real manifest whose hashes match nothing: this machine's paths have no drive letter.
                AssertRefused("a fully qualified local disk path is required", "-airships-qa-autostart", "-airships-smoke-test", "-airships-qa-backup-manifest", manifest);
            }
            finally { File.Delete(manifest); }
        }

        [Fact]
        public void SmokeTestWaitsForTheLocalPlayerAndTheScopeNeedsOneClosedSoloPlayer()
        {
            Host.Start();
            GameHost.ShowMenu();
            // Added beside the plug-in, as its start adds it, so that it outlives the worlds.
            LocalSmokeChecks checks = new GameObject("smoke").AddComponent<LocalSmokeChecks>();
            UnityEngine.Object.DontDestroyOnLoad(checks);
            try
            {
                EngineHost.Frames(10);
                GameHost.StartWorld();
                EngineHost.Frames(10);
                // A world without a local player is waited on: nothing is refused yet.
                Assert.DoesNotContain(Refused, Host.Output);
                GameHost.SpawnPlayer(new Vector3(0f, 32f, 0f));
                EngineHost.Frames(50);
                // Fifty frames after the player spawns, the refusal has been printed exactly once.
                Assert.Single(Regex.Matches(Host.Output, Regex.Escape(Refused + "world is not the healthy, existing local QA copy")));
                // A second Player object means more than one player in the world.
                UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(3f, 32f, 0f), Quaternion.identity);
                Assert.False(LocalQaAutostart.RuntimeScopeValid(out string reason));
                Assert.Equal("requires one local player and a closed solo server", reason);
            }
            finally { UnityEngine.Object.DestroyImmediate(checks.gameObject); }
        }

        private static void AssertRefused(string reason, params string[] flags)
        {
            // "--seconds 0" ends the example right after its start checks, so only the autostart
            // checks print.
            string output = Example(new[] { "--seconds", "0" }.Concat(flags).ToArray());
            Assert.Single(Regex.Matches(output, Regex.Escape(AutostartRefused)));
            Assert.Contains(AutostartRefused + reason, output);
            Assert.DoesNotContain("LOCAL QA AUTOSTART armed", output);
        }

        /// <summary>Runs the example (built beside the tests) with the arguments; returns what it printed.</summary>
        private static string Example(params string[] arguments)
        {
            // Runs Example.dll through dotnet. ArgumentList passes each flag as one argument,
            // without quoting.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            using (Process process = Process.Start(start))
            {
                // Both streams are read asynchronously before waiting, so the child cannot block
                // on a full pipe.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                bool ended = process.WaitForExit(60000);
                // A run over 60 s is killed so the child does not outlive the test, then the
                // assertion fails it.
                if (!ended) process.Kill();
                Assert.True(ended, "the example did not end within a minute");
                // Standard output comes first, then standard error, as one text for the assertions
                // to search.
                return output.Result + error.Result;
            }
        }
    }
}
