/*
 * Describes which prefix groups a cleaning run targets. The constructor turns a FixContext preset
 * into a SearchContext set, which ComCorrector reads to build its filter.
 */
namespace DclComCleaner.ComFixer {
    /// <summary>
    /// Producted program
    /// </summary>
    public enum ProgramContext {
        Priledor,
        Dao
    }
    public enum FixContext {
        None,
        All,
        Dcl,
        Med
    } 
    /// <summary>
    /// Containing name
    /// </summary>
    public enum SearchContext {
        None,
        /// <summary>
        /// All is 1, outside the bit values below, so ComCorrector tests it separately rather than
        /// through HasFlag.
        /// </summary>
        All,
        //Dcl
        DclNet = 1 << 2,
        DclVb = 1 << 3,
        //Med
        MedNet = 1 << 4,
        MedVb = 1 << 5,
        //Common
        Common = 1 << 6
    }

    public class CorrectorArguments {
        public ProgramContext Context { get; set; }
        public SearchContext SearchComs { get; set; }
        public bool DebugEnabled { get; set; }

        public CorrectorArguments() {
        }
        public CorrectorArguments(FixContext fixContext) {
            UpdateFixContext(fixContext);
        }

        /// <summary>
        /// None and any other value leave SearchComs at None, which StartFix rejects. For example,
        /// Dcl gives Common|DclNet|DclVb = 64+4+8 = 76.
        /// </summary>
        private void UpdateFixContext(FixContext context) {
            switch (context) {
                case FixContext.All:
                    SearchComs = SearchContext.All;
                    break;
                case FixContext.Dcl:
                    SearchComs = SearchContext.Common | SearchContext.DclNet | SearchContext.DclVb;
                    break;
                case FixContext.Med:
                    SearchComs = SearchContext.Common | SearchContext.MedNet | SearchContext.MedVb;
                    break;
                default:
                    break;
            }
        }

        public override string ToString() {
            return $"{nameof(Context)}:{Context}." +
                $"{nameof(SearchComs)}{SearchComs}." +
                $"Debug{DebugEnabled}";
        }
    }
}
