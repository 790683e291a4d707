// Example: runs IndexManager.OptimusPrime against a server and prints its events and results.
// dotnet run --project example -- "<connection string with [DBName]>" muster analyse
using System;
using System.Linq;
using rentaTix.EventHandler;

namespace rentaTix.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Needs the connection string plus at least one flag, and every later argument must be
            // muster or analyse; with only a connection string, or with a stray argument such as
            // "x", usage is printed and the exit code is 2.
            if (args.Length < 2 || args.Skip(1).Any(x => x != "muster" && x != "analyse"))
            {
                Console.WriteLine("Aufruf: Example \"<Verbindungszeichenfolge mit [DBName]>\" [muster] [analyse]");
                return 2;
            }

            // The events are static on IndexManager, so these handlers are attached to the type
            // and must be in place before OptimusPrime runs to print its progress.
            IndexManager.OperationStarted += (sender, e) => Console.WriteLine("> " + e.Message);
            IndexManager.OperationCompleted += (sender, e) => Console.WriteLine(e.Success ? "  fertig" : "  fehlgeschlagen");
            // Only the Warning level gets a prefix; messages of any other level print bare.
            IndexManager.Info += (sender, e) => Console.WriteLine((e.Level == OperationStartedEventArgs.MessageLevelType.Warning ? "Warnung: " : "") + e.Message);
            IndexManager.Error += (sender, e) => Console.WriteLine("Fehler: " + e.Message + (e.Exception != null ? " (" + e.Exception.Message + ")" : ""));

            // Each flag becomes true by its mere presence, so order and repetition do not matter.
            var result = IndexManager.OptimusPrime(args[0], args.Contains("muster"), args.Contains("analyse"));
            // A null tuple means aborted, with exit code 1; otherwise either item may still be
            // null and is checked below.
            if (result == null)
            {
                Console.WriteLine("Abgebrochen.");
                return 1;
            }

            foreach (IndexOptimizeResult database in result.Item1 ?? Enumerable.Empty<IndexOptimizeResult>())
            {
                Console.WriteLine(string.Format("{0}: erzeugt {1}, gültig {2}, erneut angelegt {3}, übersprungen {4}, fehlgeschlagen {5}, ohne Rechte {6}",
                    database.DatabaseName, database.IndexesCreated, database.IndexesOk, database.IndexexRecreated, database.IndexSkiped, database.IndexCreationsFailed, database.IndexCreateAccessError));
                database.Messages.ForEach(x => Console.WriteLine("  " + x));
            }
            if (result.Item2 != null)
            {
                result.Item2.CreatedIndexes.ForEach(x => Console.WriteLine("Vorgeschlagener Index angelegt: " + x.Database + "." + x.TableName + "." + x.IndexName));
                result.Item2.ErrorIndexes.ForEach(x => Console.WriteLine("Vorgeschlagener Index fehlgeschlagen: " + x.Database + "." + x.TableName + "." + x.IndexName));
            }
            // Exit code 0 even when indexes failed, since failures only show in the printed counts
            // and messages.
            return 0;
        }
    }
}
