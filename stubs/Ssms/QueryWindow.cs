// Stands in for SSMS's query-window objects (SQL editor, results control, grid page, result sets,
// grid storage, the executed batch, the execution plan page) with the type and member names that
// ResultsHistory opens by reflection. The host fills them and raises ScriptExecutionCompleted as
// SSMS does when a batch finishes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using Microsoft.SqlServer.Management.QueryExecution;
using Microsoft.SqlServer.Management.UI.Grid;

namespace Microsoft.SqlServer.Management.UI.Grid
{
    public interface IStorageView : IDisposable
    {
        string GetCellDataAsString(long iRow, int iCol);
    }

    public interface IDataStorage
    {
        IStorageView GetStorageView();
    }

    /// <summary>Rows held as SSMS's grid shows them (text; null for NULL).</summary>
    public sealed class MemDataStorage : IDataStorage
    {
        private readonly IList<string[]> _rows;
        public MemDataStorage(IList<string[]> rows) { _rows = rows; }
        public IStorageView GetStorageView() => new View(_rows);

        private sealed class View : IStorageView
        {
            private IList<string[]> _rows;
            public View(IList<string[]> rows) { _rows = rows; }
            public string GetCellDataAsString(long iRow, int iCol) => (_rows ?? throw new ObjectDisposedException("storage view"))[(int)iRow][iCol] ?? "NULL";
            public void Dispose() => _rows = null;
        }
    }
}

namespace Microsoft.SqlServer.Management.QueryExecution
{
    public enum ScriptExecutionResult { Success, Failure, Cancel, Timeout, Halted }

    public sealed class ScriptExecutionCompletedEventArgs : EventArgs
    {
        public ScriptExecutionCompletedEventArgs(ScriptExecutionResult result) { ExecutionResult = result; }
        public ScriptExecutionResult ExecutionResult { get; }
    }

    public delegate void ScriptExecutionCompletedEventHandler(object sender, ScriptExecutionCompletedEventArgs args);

    public sealed class TextSpan
    {
        public TextSpan(string text) { Text = text; }
        public string Text { get; }
    }

    /// <summary>The batch being executed.</summary>
    public sealed class QESQLExec
    {
        internal TextSpan textSpan;
        public QESQLExec(string text) { textSpan = new TextSpan(text); }
    }

    public sealed class QEResultSet
    {
        internal IDataStorage m_storage;
        private readonly string[] _types;
        private readonly long _rows;

        /// <summary>names and server type names per column; rows as text cells (null for NULL).</summary>
        public QEResultSet(string[] names, string[] types, IList<string[]> rows)
        {
            ColumnNames = new StringCollection();
            ColumnNames.AddRange(names);
            _types = types;
            _rows = rows.Count;
            m_storage = new MemDataStorage(rows);
        }

        public StringCollection ColumnNames { get; }
        public long TotalNumberOfRows => _rows;
        public int NumberOfDataColumns => ColumnNames.Count;
        public int TotalNumberOfColumns => ColumnNames.Count + 1;   // SSMS counts its row-number column too
        public string GetServerDataTypeName(int iCol) => _types[iCol];
    }

    public sealed class ResultSetAndGridContainer
    {
        public ResultSetAndGridContainer(QEResultSet rs) { QEResultSet = rs; }
        public QEResultSet QEResultSet { get; }
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.Editors
{
    public enum SqlExecutionModes { ResultsToText, ResultsToGrid, ResultsToFile }

    public sealed class GridResultsTabPage
    {
        internal List<ResultSetAndGridContainer> m_gridContainers = new List<ResultSetAndGridContainer>();
    }

    public sealed class ShowPlanControl
    {
        internal string m_xml;
        public string GetShowPlanXml() => m_xml;
    }

    public sealed class ExecutionPlanTabPage
    {
        public ShowPlanControl ShowPlanControl { get; } = new ShowPlanControl();
    }

    public sealed class DisplaySQLResultsControl
    {
        internal GridResultsTabPage m_gridResultsPage = new GridResultsTabPage();
        internal ExecutionPlanTabPage m_showPlanPage = new ExecutionPlanTabPage();

        public SqlExecutionModes SqlExecutionMode { get; set; } = SqlExecutionModes.ResultsToGrid;
        public event ScriptExecutionCompletedEventHandler ScriptExecutionCompleted;

        /// <summary>What SSMS does when a batch ends: the grid page holds the run's result sets
        /// (Results to Grid only), the plan page its plan, then ScriptExecutionCompleted is raised.</summary>
        public void CompleteBatch(string sql, IEnumerable<QEResultSet> resultSets, string planXml, ScriptExecutionResult result)
        {
            m_gridResultsPage.m_gridContainers.Clear();
            if (SqlExecutionMode == SqlExecutionModes.ResultsToGrid)
                foreach (var rs in resultSets) m_gridResultsPage.m_gridContainers.Add(new ResultSetAndGridContainer(rs));
            m_showPlanPage.ShowPlanControl.m_xml = planXml;
            ScriptExecutionCompleted?.Invoke(new QESQLExec(sql), new ScriptExecutionCompletedEventArgs(result));
        }
    }

    /// <summary>A query window's editor. Disposing it (closing the window) raises Disposed.</summary>
    public class SqlScriptEditorControl : Component
    {
        internal DisplaySQLResultsControl m_sqlResultsControl = new DisplaySQLResultsControl();
        internal IDbConnection m_connection;

        public SqlScriptEditorControl(IDbConnection connection) { m_connection = connection; }

        public DisplaySQLResultsControl ResultsControl => m_sqlResultsControl;
        public IDbConnection Connection => m_connection;
        public bool IsExecuting { get; set; }
        public bool IsMultipleServerConnection { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing) m_connection?.Dispose();
            base.Dispose(disposing);
        }
    }
}
