/*
 * Counts the outcomes of checking one database's reference indexes, with one counter per outcome
 * plus skipped tables. Messages starts as an empty list, so callers can add to it directly.
 */
using System.Collections.Generic;

namespace rentaTix
{
    public class IndexOptimizeResult
    {
        public string DatabaseName { get; set; }

        public int IndexesCreated { get; set; }
        public int IndexexRecreated { get; set; }
        public int IndexesOk { get; set; }
        public int IndexCreationsFailed { get; set; }
        public int IndexSkiped { get; set; }
        public int IndexCreateAccessError { get; set; }
        public List<string> Messages { get; set; } = new List<string>();
    }
}
