/*
 * Plain data passed from the preference manager to the form. PreferenceItem carries one tweak's
 * selection, support and state for a row, while ApplyReport gathers per-item results, the backup
 * directory and whether Explorer restarted.
 */
using System.Collections.Generic;

namespace MyWinPref
{
    public class PreferenceItem
    {
        public string Id = "";
        public string Title = "";
        public string Description = "";
        public bool Selected;
        public bool Supported;
        public TweakState State = TweakState.Unknown;
        public string StateText = "";
        public string Detail = "";
    }

    public class ApplyItemResult
    {
        public string Title = "";
        public bool Success;
        public bool Changed;
        public string Message = "";
    }

    public class ApplyReport
    {
        public List<ApplyItemResult> Items = new List<ApplyItemResult>();
        public string BackupDir = "";
        public bool ExplorerRestarted;

        /// <summary>
        /// Returns true only when no item failed, so an empty list counts as success.
        /// </summary>
        public bool Success
        {
            get
            {
                foreach (ApplyItemResult item in Items)
                {
                    if (!item.Success) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Counts items marked as changed; for example, three results with two changed give 2.
        /// </summary>
        public int ChangedCount
        {
            get
            {
                int count = 0;
                foreach (ApplyItemResult item in Items)
                {
                    if (item.Changed) count++;
                }
                return count;
            }
        }
    }
}
