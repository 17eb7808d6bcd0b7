/*
 * End-to-end tests that run the cleaner executable under mono against a private Mono registry
 * folder and check the registry, console output and log it leaves behind. Each test seeds CLSID
 * and ProgID keys through Microsoft.Win32.Registry, calls Run, then inspects keys with ClsidNames
 * and Exists. The child process sees the same keys because it inherits MONO_REGISTRY_PATH from
 * this process. The static constructor sets that variable before any registry access, the instance
 * constructor resets the folder, and Dispose removes the test's work folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DclComCleaner.ComFixer;
using Microsoft.Win32;
using Xunit;

// Every test shares this process's Mono registry folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DclComCleaner.Tests {
    /// <summary>
    /// Starts the built DclComCleaner.exe under mono, as a user does, with a config file and a
    /// registry of the test's own. Mono reads MONO_REGISTRY_PATH once a process, so the tests share
    /// one folder of their own, never Mono's default, and every test empties it first.
    /// </summary>
    public class CleanerTests : IDisposable {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "DclComCleanerTests");
        static readonly string RegistryPath = Path.Combine(Root, "registry");
        /// <summary>
        /// Both CLSID locations are seeded and checked separately, so every assertion over CLSID
        /// names runs once per root.
        /// </summary>
        static readonly (RegistryKey Root, string Path)[] ClsidRoots = { (Registry.ClassesRoot, "CLSID"), (Registry.LocalMachine, @"SOFTWARE\Classes\CLSID") };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder
        /// for the copied exe, config, temp folder and log.
        /// </summary>
        readonly string _work = Path.Combine(Root, Guid.NewGuid().ToString());

        static CleanerTests() {
            // This must happen before any Registry call in the process, because Mono reads the
            // variable only once.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
        }

        /// <summary>
        /// Deleting the folder drops every key left by an earlier test. Recreating both CLSID
        /// parents matters because ClsidNames would get null from OpenSubKey without them.
        /// </summary>
        public CleanerTests() {
            if (Directory.Exists(RegistryPath))
                Directory.Delete(RegistryPath, true);
            foreach (var (root, path) in ClsidRoots)
                root.CreateSubKey(path).Close();
        }

        public void Dispose() {
            Directory.Delete(_work, true);
        }

        [Fact]
        public void DefaultSettingsCleanProductEntriesFromBothRoots() {
            AddClsid("{d1}", "DclConfig.Settings");
            AddClsid("{m1}", "MonitorUsers.List");
            AddClsid("{c1}", "dbprov.Connection");
            AddClsid("{x1}", "Excel.Application");
            AddClsid("{x2}", null);
            AddClsid("notaguid", "DclConfig.Settings");
            // Of these ProgID keys, only Excel.Application is expected to survive.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\Monitor_Main").Close();
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\Excel.Application").Close();
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\DclConfig.Settings").Close();
            Registry.ClassesRoot.CreateSubKey("DclConfig.Settings").Close();
            Registry.ClassesRoot.CreateSubKey("PriledorEdm.Doc").Close();

            var (output, log) = Run();

            foreach (var (root, path) in ClsidRoots)
                Assert.Equal(new[] { "notaguid", "{x1}", "{x2}" }, ClsidNames(root, path));
            Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\Monitor_Main"));
            Assert.True(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\Excel.Application"));
            Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\DclConfig.Settings"));
            Assert.False(Exists(Registry.ClassesRoot, "DclConfig.Settings"));
            Assert.False(Exists(Registry.ClassesRoot, "PriledorEdm.Doc"));
            Assert.Contains("CleaningFinished", output);
            // Contains only checks that each marker appears somewhere in the log. Their order is
            // not checked.
            foreach (var expected in new[] { "Task-2:", "Task-1:", "Task0:", "CleaningFinished" })
                Assert.Contains(expected, log);
        }

        [Theory]
        [InlineData("True", 1)]
        [InlineData("False", 2)]
        public void DebugStopsTheChunkAtTheFirstFailedDelete(string debug, int failures) {
            // Under HKLM\SOFTWARE\Classes\CLSID these names pass Mono's 255-character key limit,
            // so deleting them there throws, and neither counts as fixed.
            foreach (var letter in "ab")
                using (var key = Registry.ClassesRoot.CreateSubKey($@"CLSID\{{{new string(letter, 240)}}}"))
                    key.SetValue(string.Empty, "DclConfig.Settings");

            var (_, log) = Run(settings: ("Debug", debug));

            // Each failed delete adds one copy of Mono's length message to the log, so the match
            // count equals the number of attempts.
            Assert.Equal(failures, Regex.Matches(log, "cannot be greater than 255 characters").Count);
            Assert.Contains("Task(0):fixed 0", log);
        }

        [Fact]
        public void DclContextKeepsMedEntries() {
            AddClsid("{d1}", "DclConfig.Settings");
            AddClsid("{c1}", "DbProv.Connection");
            AddClsid("{m1}", "MonitorUsers.List");

            // With the Dcl context, the MonitorUsers entry is expected to survive while the other
            // two go.
            Run(settings: ("FixContext", "Dcl"));

            foreach (var (root, path) in ClsidRoots)
                Assert.Equal(new[] { "{m1}" }, ClsidNames(root, path));
        }

        [Fact]
        public void UnparsableFixContextTouchesNothing() {
            AddClsid("{d1}", "DclConfig.Settings");

            var (output, _) = Run(settings: ("FixContext", "Everything"));

            // A bad FixContext value produces the message and leaves the seeded key in both roots.
            Assert.Contains("Oops, arguments was incorrect", output);
            foreach (var (root, path) in ClsidRoots)
                Assert.Equal(new[] { "{d1}" }, ClsidNames(root, path));
        }

        [Fact]
        public void RenewModeOnlyLogs() {
            AddClsid("{d1}", "DclConfig.Settings");

            // In renew mode the exe runs from inside its own temp folder, and the test expects it
            // to log and cancel without deleting anything.
            var (_, log) = Run(renew: true);

            Assert.Contains("Renew mode", log);
            Assert.Contains("CleaningCancelled", log);
            foreach (var (root, path) in ClsidRoots)
                Assert.Equal(new[] { "{d1}" }, ClsidNames(root, path));
        }

        [Fact]
        public void MissingClsidRootIsReported() {
            // Only the ClassesRoot copy is removed. The error must appear in the output and in the
            // log under work/app, the non-renew folder.
            Registry.ClassesRoot.DeleteSubKeyTree("CLSID");

            var (output, log) = Run();

            Assert.Contains("One or more errors occurred", output);
            Assert.Contains($"Detailed info in {Path.Combine(_work, "app", "CleanerLog.txt")}", output);
            Assert.Contains("One or more errors occurred", log);
            Assert.Contains("ComCorrector.StartFix", log);
        }

        [Fact]
        public void AwaitKeyInputAsksForAKey() {
            var (output, _) = Run(settings: ("AwaitKeyInput", "True"));

            // Run closes stdin right away, so only the prompt text is checked.
            Assert.Contains("Press any key to continue...", output);
        }

        /// <summary>
        /// A null value creates the key with no default value, which is the case expected to
        /// survive cleaning.
        /// </summary>
        static void AddClsid(string name, string value) {
            foreach (var (root, path) in ClsidRoots)
                using (var key = root.CreateSubKey($@"{path}\{name}"))
                    if (value != null)
                        key.SetValue(string.Empty, value);
        }

        static string[] ClsidNames(RegistryKey root, string path) {
            using (var key = root.OpenSubKey(path))
                return key.GetSubKeyNames().OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        static bool Exists(RegistryKey root, string path) {
            // OpenSubKey returns null for a missing key, and a using block accepts null.
            using (var key = root.OpenSubKey(path))
                return key != null;
        }

        /// <summary>
        /// Copies the exe with its config, the given settings changed, into a folder of this test's
        /// own and starts it with a temp folder of its own, which holds the exe only in renew mode.
        /// </summary>
        (string Output, string Log) Run(bool renew = false, params (string Name, string Value)[] settings) {
            string tmp = Path.Combine(_work, "tmp");
            // In renew mode the app folder is nested under tmp, the folder the child gets as its
            // temp path.
            string dir = renew ? Path.Combine(tmp, "app") : Path.Combine(_work, "app");
            string source = typeof(ComCorrector).Assembly.Location;
            string exe = Path.Combine(dir, Path.GetFileName(source));
            Directory.CreateDirectory(dir);
            File.Copy(source, exe);
            var config = XDocument.Load(source + ".config");
            foreach (var (name, value) in settings)
                config.Descendants("setting").Single(x => (string)x.Attribute("name") == name).Element("value").Value = value;
            config.Save(exe + ".config");
            var start = new ProcessStartInfo("mono", $"\"{exe}\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // On Unix, Mono takes its temp path from TMPDIR, so the child's temp folder points
            // into this test's work folder.
            start.EnvironmentVariables["TMPDIR"] = tmp;
            using (var process = Process.Start(start)) {
                // Closing stdin gives the child end-of-input instead of a wait on the console.
                process.StandardInput.Close();
                // Reading output before waiting keeps a full pipe from blocking the child. The
                // 60-second wait then fails the test if the child never exits.
                var output = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(60000));
                // The log is read from the folder the exe ran in, which differs between renew and
                // normal runs.
                return (output.Result, File.ReadAllText(Path.Combine(dir, "CleanerLog.txt")));
            }
        }
    }
}
