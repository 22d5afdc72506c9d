// The start on this machine: a host that plays SSMS's part around ResultsHistoryPackage. It reads
// host actions, one a line, from a script file (or stdin) and prints the package's log lines and
// what the host shows. See README for the actions.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using HostShell;
using Microsoft.SqlServer.Management.QueryExecution;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using ResultsHistory;

static class Program
{
    static readonly Guid CmdSet = new Guid("c3e5a7b9-2d4f-4a6c-8e1b-3f5d7c9e1a24");
    const string SqlEditorCmdSet = "{52692960-56BC-4989-B5D3-94C47A513E8D}";

    static int Main(string[] args)
    {
        if (Environment.GetEnvironmentVariable("RESULTSHISTORY_TESTHOOKS") == null)
            Environment.SetEnvironmentVariable("RESULTSHISTORY_TESTHOOKS", "1");
        var input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        // Paths in the script (and in command arguments) are relative to the script's folder.
        if (args.Length > 0) Directory.SetCurrentDirectory(Path.GetDirectoryName(Path.GetFullPath(args[0])));
        var ui = UiThread.Instance;
        var shell = new Shell(Console.Out);
        ui.Invoke(() => shell.Load(() => new ResultsHistoryPackage()));
        int failed = 0;
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            var word = line.Split(' ')[0].ToLowerInvariant();
            var rest = line.Substring(word.Length).Trim();
            try
            {
                if (word == "pump") Thread.Sleep(int.Parse(rest));
                else ui.Invoke(() => Do(shell, word, rest));
                ui.Settle();
            }
            catch (Exception ex) { failed++; Console.WriteLine("[host] error: " + ex.Message); }
        }
        ui.Invoke(shell.Unload);
        return failed == 0 ? 0 : 1;
    }

    static void Do(Shell shell, string word, string rest)
    {
        var w = shell.Current;
        string[] Words() => rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        switch (word)
        {
            case "open": shell.OpenQuery(rest); break;
            case "switch": shell.Activate(shell.Windows.First(x => x.Caption == rest)); break;
            case "mode":
                ((SqlScriptEditorControl)Need(w).Editor).ResultsControl.SqlExecutionMode =
                    rest == "grid" ? SqlExecutionModes.ResultsToGrid : rest == "text" ? SqlExecutionModes.ResultsToText
                    : rest == "file" ? SqlExecutionModes.ResultsToFile : throw new ArgumentException("mode grid|text|file");
                break;
            case "run":
                var files = Words();
                shell.RunBatch(Need(w), File.ReadAllText(files[0]),
                    files.Skip(1).Where(f => f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).Select(ReadResultSet).ToList(),
                    files.Skip(1).Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).Select(File.ReadAllText).FirstOrDefault());
                break;
            case "command":
                var id = Words()[0];
                var arg = rest.Substring(id.Length).Trim();
                shell.Invoke(CmdSet, Convert.ToInt32(id, 16), arg.Length == 0 ? null : arg);
                break;
            // Only DTE's BeforeExecute handlers run here, and the SQL editor command itself is
            // never carried out after them, unlike in SSMS.
            case "sqleditor": shell.FireCommand(SqlEditorCmdSet, Convert.ToInt32(rest, 16)); break;
            case "sql": PrintRows(((SqlScriptEditorControl)Need(w).Editor).Connection, rest); break;
            case "close": shell.Close(Need(w)); break;
            default: throw new ArgumentException("unknown action " + word);
        }
    }

    static QueryWindow Need(QueryWindow w) => w ?? throw new InvalidOperationException("no query window is open");

    // Header cells are name:type; cells are the grid's text, NULL as the text NULL.
    static QEResultSet ReadResultSet(string path)
    {
        using (var r = Sylvan.Data.Csv.CsvDataReader.Create(path))
        {
            var head = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
            var rows = new List<string[]>();
            while (r.Read()) rows.Add(Enumerable.Range(0, head.Length).Select(r.GetString).ToArray());
            int Colon(string h) => h.LastIndexOf(':') < 0 ? h.Length : h.LastIndexOf(':');
            return new QEResultSet(head.Select(h => h.Substring(0, Colon(h))).ToArray(),
                head.Select(h => h.Substring(Math.Min(h.Length, Colon(h) + 1))).ToArray(), rows);
        }
    }

    // As SSMS's grid shows a value.
    static string Cell(object v) => v is DBNull ? "NULL"
        : v is DateTime d ? d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fff")
        : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);

    static void PrintRows(IDbConnection cn, string sql)
    {
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = sql;
            using (var r = cmd.ExecuteReader())
            {
                Console.WriteLine("[host] " + string.Join(" | ", Enumerable.Range(0, r.FieldCount).Select(r.GetName)));
                while (r.Read())
                    Console.WriteLine("[host] " + string.Join(" | ", Enumerable.Range(0, r.FieldCount).Select(i => Cell(r.GetValue(i)))));
            }
        }
    }
}
