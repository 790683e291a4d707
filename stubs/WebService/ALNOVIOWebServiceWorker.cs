// Stand-in for the maker's remote web service, which can't be reached here. It does the service's
// work on files in the folder named by WEBSERVICE_DIR (default: the current folder): the reference
// list comes from Indexe.json, and each report is appended as one line to Reports.txt.
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace rentaTix.ALNOVIOWebService
{
    public enum DbName
    {
        Work,
        WorkDef,
        WorkM001
    }

    public class GroupedIndex
    {
        public string IndexName { get; set; }
        public string TableName { get; set; }
        public string[] Columns { get; set; }
        public bool Clustered { get; set; }
        public DbName Database { get; set; }
    }

    public class ALNOVIOWebServiceWorker
    {
        public IWebProxy Proxy { get; set; }

        private static string GetPath(string fileName)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("WEBSERVICE_DIR") ?? Directory.GetCurrentDirectory(), fileName);
        }

        /// <summary>
        /// A missing or unreadable Indexe.json throws, as an unreachable service would.
        /// </summary>
        public GroupedIndex[] GetIndexe()
        {
            return JsonConvert.DeserializeObject<GroupedIndex[]>(File.ReadAllText(GetPath("Indexe.json")));
        }

        public void ReportIndexManager(string report)
        {
            File.AppendAllText(GetPath("Reports.txt"), report + Environment.NewLine);
        }
    }
}
