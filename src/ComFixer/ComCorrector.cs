/*
 * Removes COM registrations from HKEY_CLASSES_ROOT and HKEY_LOCAL_MACHINE\SOFTWARE\Classes when
 * their names start with selected product prefixes. StartFix starts a background pass that gathers
 * every CLSID subkey name from both hives and splits the names into chunks of 5000. Each chunk
 * runs on its own task and deletes a CLSID whose default value passes the prefix filter. One more
 * task deletes matching top-level class key names. The tasks share the Log bags and a status
 * dictionary keyed by chunk index, with -1 for the top-level pass and -2 for general notes.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Diagnostics;
using System.Collections;
using System.Security.Principal;
using System.Security.AccessControl;

namespace DclComCleaner.ComFixer {
    public class ComCorrector {
        public bool Debug { get; set; }
        /// <summary>
        /// Resolves to SOFTWARE\Classes\CLSID. The two constants it combines are compile-time
        /// values, so their later declaration does not affect this static initializer.
        /// </summary>
        private static string LocalMachineGuidsSubKey = Path.Combine(LocalMachineClassesSubKey, ClassesRootGuidsSubKey);
        /// <summary>
        /// Prefixes for each search group. Matching is a case-insensitive StartsWith, so each entry
        /// also covers any longer name that begins with it. SearchContext.None and All have no
        /// entry here.
        /// </summary>
        Dictionary<SearchContext, string[]> _associatedPrefixes = new Dictionary<SearchContext, string[]> {
            {SearchContext.DclNet, new string[] {
                "dcl.net", "priledor.ved", "Priledor.Flc", "Pdocs.Net", "PriledorInetPays", "CTMXMLViewer"}},
            {SearchContext.DclVb, new string[] {
                "PRILEDORConfig", "DclConfig", "PRILEDORDoc", "DCLPayments", "DclPaymentsTest", "DbSrv", "DbSrv.Test", "DclCfg", "DclCurrency","Dcled2srvstarter",
                "DaoDb", "Declarant", "DBC2005", "DCLAutoSave"}},
            {SearchContext.Common, new string[] {"DbProv", "ArchSrv", "ComTls32Crc", "Dcl_Addin", "PriledorXmlUtils", "urn."}},
            {SearchContext.MedNet, new string[] {"MonitorDbService", "MonitorConfig", "MonitorUsers", "MonitorExchange", "SignClient", "PopupNotif", "priledor.ved.lib",
                "Med.Net", "PriledorSignClient"}},
            {SearchContext.MedVb, new string[] {"Monitor_", "PriledorEdm"}}
            };
        /// <summary>
        /// Log lines for each task: key -2 holds general notes, -1 the top-level name pass, and 0
        /// upward one key per chunk. WriteToLog indexes the key directly, so a bag must be added
        /// before anything logs under that key.
        /// </summary>
        public ConcurrentDictionary<int, ConcurrentBag<string>> Log = new ConcurrentDictionary<int, ConcurrentBag<string>>();
        const string ClassesRootGuidsSubKey = "CLSID";
        const string LocalMachineClassesSubKey = @"SOFTWARE\Classes";
        CorrectorArguments _args;
        public const int TechInfo = -2;
        const int InstalledComs = -1;
        /// <summary>
        /// Count of distinct CLSID names found, shown in the console header by Update.
        /// </summary>
        int _total;

        /// <summary>
        /// The -2 bag is created at once, so callers can add notes even when no fix runs.
        /// </summary>
        public ComCorrector(CorrectorArguments args) {
            _args = args;
            Debug = args.DebugEnabled;
            Log[TechInfo] = new ConcurrentBag<string>();
            Log[TechInfo].Add("CorrectorCreated");
        }

        /// <summary>
        /// Blocks until every chunk task and the top-level pass have finished. A None search set
        /// selects no prefixes, so the method returns without doing anything.
        /// </summary>
        public void StartFix() {
            if (_args.SearchComs == SearchContext.None) {
                Console.WriteLine("Oops, arguments was incorrect");
                return;
            }
            GenerateDeleteTaskAsync().Wait();
        }

        /// <summary>
        /// Deletes each given top-level class name from both hives. j counts names tried and i
        /// counts names where at least one delete returned true, so both equal keys.Length when
        /// nothing fails.
        /// </summary>
        private void DeleteInstalledComRecords(string[] keys) {

            int i = 0, j = 0;
            using (RegistryKey localMachine = Registry.LocalMachine)
            using (RegistryKey classesRoot = Registry.ClassesRoot) {
                foreach (var subKeyName in keys) {
                    j++;
                    // The | runs both deletes; because missing keys are not an error, a name counts
                    // as fixed when either call returns true.
                    if (DeleteSubKey(localMachine, Path.Combine(LocalMachineClassesSubKey, subKeyName), nameof(Registry.LocalMachine))
                        | DeleteSubKey(classesRoot, subKeyName, nameof(Registry.ClassesRoot)))
                        i++;
                }
                WriteToLog(InstalledComs, $"Installed Coms operated:{j}, fixed:{i}, total:{keys.Length}");
            }
        }

        /// <summary>
        /// The subtree is deleted without throwing on a missing key, so false means only that the
        /// deletion raised an exception, which is logged under -1 with the hive name.
        /// </summary>
        private bool DeleteSubKey(RegistryKey rk, string path, string source) {
            try {
                rk.DeleteSubKeyTree(path, false);
            }
            catch (Exception ex) {
                WriteToLog(InstalledComs, source);
                WriteErrorToLog(InstalledComs, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Union of CLSID subkey names from HKCR and HKLM\SOFTWARE\Classes; a name present in both
        /// hives appears once.
        /// </summary>
        private string[] GetCsIdItems() {
            string[] csIdItems = null;
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ClassesRootGuidsSubKey)) {
                csIdItems = key.GetSubKeyNames();
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LocalMachineGuidsSubKey)) {
                csIdItems = csIdItems.Union(key.GetSubKeyNames()).Distinct().ToArray();
            }
            WriteToLog(TechInfo, "CollectedCsIdItems");
            return csIdItems;
        }

        private async Task GenerateDeleteTaskAsync() {
            await Task.Run(() => {
                string[] csIdItems = GetCsIdItems();
                _total = csIdItems.Length;
                WriteToLog(TechInfo, $"FindedComs:{_total}");
                int chunkSize = 5000;
                Func<string, bool> filterItems = CreateFilterFunc();
                var tasks = new List<Task>();

                // Groups names by index divided by 5000. For example, 12000 names give chunk 0
                // (names 0–4999), chunk 1 (5000–9999) and chunk 2 (10000–11999), each handled by a
                // separate task.
                var chunks = csIdItems.Select((x, i) => new { Index = i, Value = x })
                 .GroupBy(x => x.Index / chunkSize)
                 .ToDictionary(k => k.Key, x => x.Select(v => v.Value).ToList());
                WriteToLog(TechInfo, $"SeparatedChunks:{chunks.Count}");
                // Holds one live status string per task for Update. The -1 entry is set first
                // because Update reads it unconditionally.
                ConcurrentDictionary<int, string> dict = new ConcurrentDictionary<int, string>();
                dict[InstalledComs] = string.Empty;
                Log[InstalledComs] = new ConcurrentBag<string>();
                foreach (var chunk in chunks) {
                    dict[chunk.Key] = string.Empty;
                    // The log bag and status entry are added before the task starts, since Delete
                    // writes under its chunk key straight away.
                    Log[chunk.Key] = new ConcurrentBag<string>();
                    tasks.Add(Task.Run(() => Delete(chunk.Value, filterItems, chunk.Key, dict)));
                }
                // The top-level pass runs alongside the chunks. When nothing matches, it only
                // records a status and leaves the -1 log empty.
                tasks.Add(Task.Run(() => {
                    var dirtys = CollectNamesFromRegistry();
                    if (dirtys.Length == 0) {
                        dict[InstalledComs] = "coms didn't find";
                        return;
                    }
                    DeleteInstalledComRecords(dirtys);
                }));
                Task.WaitAll(tasks.ToArray());
                // After all tasks end, the final status of each task is appended to the general
                // notes.
                Log[TechInfo].Add(string.Join(Environment.NewLine, dict.Select(x => $"Task({x.Key}):{x.Value}")));
            });
        }

        private void WriteToLog(int taskNum, string text) {
            Log[taskNum].Add($"{DateTime.Now}:{text}");
        }

        /// <summary>
        /// Message, stack trace and inner exception are joined into a single entry, one per line.
        /// </summary>
        private void WriteErrorToLog(int taskNum, Exception ex) {
            Log[taskNum].Add($"{DateTime.Now}:{string.Join(Environment.NewLine, ex.Message, ex.StackTrace, ex.InnerException)}");
        }

        /// <summary>
        /// True only when item looks like a GUID key (starts with '{') and its default value passes
        /// the filter. That value is read from HKCR\CLSID or, if the key is absent there, from
        /// specSub. A missing default value is tested as an empty string. The recursive call passes
        /// null for specSub, so the fallback is tried only once.
        /// </summary>
        private bool CheckKeyExistance(RegistryKey sub, string item, Func<string, bool> filterFunc, RegistryKey specSub = null) {
            if (!item.StartsWith("{")) return false;
            using (RegistryKey key = sub.OpenSubKey(item)) {
                if (key == null) {
                    return CheckKeyExistance(specSub, item, filterFunc, null);
                }
                string deriveableName = key.GetValue(string.Empty) as string ?? string.Empty;
                if (!filterFunc(deriveableName)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Processes one chunk. The status reads position/total/fixed count; for example, the 300th
        /// of 5000 items after 2 deletions shows 300/5000/fixed 2.
        /// </summary>
        private void Delete(IEnumerable<string> items, Func<string, bool> filterFunc, int chunkNum, ConcurrentDictionary<int, string> dict) {
            WriteToLog(chunkNum, $"StartTask:{chunkNum}");
            using (RegistryKey specKey = Registry.LocalMachine.OpenSubKey(LocalMachineGuidsSubKey))
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ClassesRootGuidsSubKey)) {
                int total = items.Count();
                int j = 0;
                int operated = 0;
                foreach (var subkeyName in items) {
                    dict[chunkNum] = $"{(++j)}/{total}/fixed {operated}";
                    if (CheckKeyExistance(key, subkeyName, filterFunc, specKey)) {
                        string deletingNameHKLMSoftware = Path.Combine(LocalMachineGuidsSubKey, subkeyName);
                        string deletingNameHKCR = Path.Combine(ClassesRootGuidsSubKey, subkeyName);
                        // The console is redrawn only when a matching item falls on a multiple of
                        // 200, so long runs of non-matching items cause no redraw.
                        if (j % 200 == 0)
                            Update(dict);
                        try {
                            WriteToLog(chunkNum, $"FixingLclMachine:{deletingNameHKLMSoftware}");
                            // The HKLM copy is removed before the HKCR copy. If the first delete
                            // throws, the second is skipped for this item and operated is not
                            // incremented.
                            Registry.LocalMachine.DeleteSubKeyTree(deletingNameHKLMSoftware, false);
                            WriteToLog(chunkNum, $"FixingClassesRoot:{deletingNameHKCR}");
                            Registry.ClassesRoot.DeleteSubKeyTree(deletingNameHKCR, false);
                            dict[chunkNum] = $"{j}/{total}/fixed {++operated}";
                        }
                        catch (Exception exc) {
                            WriteErrorToLog(chunkNum, exc);
                            // With Debug on, the first failure ends this chunk and leaves its
                            // remaining items unchecked.
                            if (Debug) break;
                        }
                    }
                }
                // The final count replaces the progress string.
                dict[chunkNum] = $"fixed {operated}";
                Update(dict);
            }
        }

        /// <summary>
        /// Redraws the console with the item count header, each chunk's status, and the top-level
        /// pass status last.
        /// </summary>
        private void Update(ConcurrentDictionary<int, string> dict) {
            Console.Clear();
            Console.WriteLine($"FixStart: items {_total}");
            foreach (var item in dict) {
                if (item.Key < 0) continue;
                Console.WriteLine($"Task({item.Key}):{item.Value}");
            }
            Console.WriteLine($"Task(Installed):" + dict[InstalledComs]);
        }

        /// <summary>
        /// Top-level key names under HKCR and HKLM\SOFTWARE\Classes that start with a selected
        /// prefix, with duplicates removed. Returns null when no prefix is selected.
        /// </summary>
        private string[] CollectNamesFromRegistry() {
            var filterFunc = CreateFilterFunc();
            if (filterFunc == null) return null;
            using (RegistryKey specKey = Registry.LocalMachine.OpenSubKey(LocalMachineClassesSubKey)) {
                return Registry.ClassesRoot.GetSubKeyNames().Union(specKey.GetSubKeyNames()).Where(filterFunc).Distinct().ToArray();
            }
        }

        /// <summary>
        /// Builds the expression param.StartsWith(name,
        /// StringComparison.InvariantCultureIgnoreCase).
        /// </summary>
        private Expression CreateStartsWith(ParameterExpression param, string name) {
            var stringType = typeof(string);
            var startsWithConst = Expression.Constant(name, stringType);
            var startsWithinfo = stringType.GetMethod("StartsWith", new Type[] { stringType, typeof(StringComparison) });
            var arguments = new Expression[] { startsWithConst, Expression.Constant(StringComparison.InvariantCultureIgnoreCase) };
            return Expression.Call(param, startsWithinfo, arguments);
        }

        /// <summary>
        /// Collects the prefixes of every group selected by SearchComs; All selects every group.
        /// None passes HasFlag for any value because it is 0, but it has no prefix list, so it adds
        /// nothing. The set keeps each prefix once.
        /// </summary>
        private HashSet<string> CollectPrefixes() {
            var result = new HashSet<string>();
            foreach (SearchContext cur in Enum.GetValues(typeof(SearchContext))) {
                if (_args.SearchComs == SearchContext.All || _args.SearchComs.HasFlag(cur)) {
                    if (_associatedPrefixes.TryGetValue(cur, out string[] add)) {
                        foreach (var name in add) { result.Add(name); }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Compiles one predicate that ORs a StartsWith test per prefix. For prefixes DbProv and
        /// ArchSrv it is x =&gt; x.StartsWith("DbProv", ignore case) || x.StartsWith("ArchSrv",
        /// ignore case), so "dbprovider" passes. Returns null when no prefixes are selected.
        /// </summary>
        private Func<string, bool> CreateFilterFunc() {
            Console.WriteLine("CreateFilter");
            ParameterExpression param = Expression.Parameter(typeof(string), "x");
            Expression exp = null;
            foreach (var name in CollectPrefixes()) {
                if (exp == null)
                    exp = CreateStartsWith(param, name);
                else
                    exp = Expression.OrElse(exp, CreateStartsWith(param, name));
            }
            if (exp == null) return null;
            var filterLambda = Expression.Lambda<Func<string, bool>>(exp, param);
            return filterLambda.Compile();
        }
    }
}
