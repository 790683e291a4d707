/*
 * Holds the outcome of an index check: indexes created, indexes that failed, and whether access
 * was denied.
 */
using System.Collections.Generic;

namespace rentaTix
{
    public class CheckAnalyticIndexesResult
    {
        public List<AnalyseIndex> CreatedIndexes { get; set; } = new List<AnalyseIndex>();
        public List<AnalyseIndex> ErrorIndexes { get; set; } = new List<AnalyseIndex>();
        public bool HasAccessError { get; set; }
    }
}
