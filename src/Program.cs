/*
 * Reads the run settings and runs one cleaning pass unless the executable sits under the temporary
 * folder. In every case it writes the collected log next to the executable and, if configured,
 * waits for a key.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Collections.Concurrent;
using DclComCleaner.ComFixer;

namespace DclComCleaner {
    class Program {
        public Program() {
        }

        static void Main() {
            Console.WriteLine("Start");
            string loc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string logPath = Path.Combine(loc, "CleanerLog.txt");
            var fixer = new ComCorrector(ReadArgs());
            try {
                // Running from the temp folder only records that cleaning was cancelled.
                if (loc.StartsWith(Path.GetTempPath(), StringComparison.InvariantCultureIgnoreCase)) {
                    fixer.Log[ComCorrector.TechInfo].Add("Renew mode");
                    fixer.Log[ComCorrector.TechInfo].Add("CleaningCancelled");
                }
                else {
                    fixer.StartFix();
                    Console.WriteLine("CleaningFinished");
                    fixer.Log[ComCorrector.TechInfo].Add("CleaningFinished");
                }
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
                Console.WriteLine($"Detailed info in {logPath}");
                fixer.Log[ComCorrector.TechInfo].Add(e.Message);
                fixer.Log[ComCorrector.TechInfo].Add(e.StackTrace);
                fixer.Log[ComCorrector.TechInfo].Add(e.Source);
            }
            finally {
                // Sorted by key, so general notes (-2) come first, then the top-level pass (-1),
                // then each chunk in order.
                File.WriteAllLines(logPath, fixer.Log.OrderBy(x => x.Key).Select(x => $"Task{x.Key}:{Environment.NewLine}{string.Join(Environment.NewLine, x.Value)}"));
            }
            if (Properties.Settings.Default.AwaitKeyInput) {
                Console.WriteLine("Press any key to continue...");
                Console.ReadKey();
            }
        }

        static CorrectorArguments ReadArgs() {
            // A FixContext setting that fails to parse leaves ctx as None, so StartFix prints an
            // error and does nothing. The setting defaults to All.
            Enum.TryParse(Properties.Settings.Default.FixContext, out FixContext ctx);
            // Debug defaults to True in the settings, which makes each chunk stop at its first
            // failed delete.
            return new CorrectorArguments(ctx) { DebugEnabled = Properties.Settings.Default.Debug };
        }
    }
}
