/*
 * Holds the summary that ReportResult serializes, encrypts and sends after a run. Data carries the
 * full JSON of both result sets.
 */
using System;

namespace rentaTix
{
    public class IndexManagerReportItem
    {
        public Guid Id;
        public int Kundennr;
        public DateTime Datum;

        public bool AccessError;

        public int IndexeAusMusterErzeugt;
        public int IndexeAusVorschlagErzeugt;
        public int FehlerHafteIndexErzeugungen;

        public string Data = string.Empty;
    }
}
