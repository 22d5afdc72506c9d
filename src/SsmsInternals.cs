/*
 * Resolves by reflection the private SSMS members needed to reach a query window's result grids
 * and read their cells, and keeps them in one instance. TryCreate looks up each type in the editor
 * type's assembly and returns either a resolved instance or null with the first missing member in
 * error. The instance methods follow the chain editor, results control, grid page containers,
 * result set, storage view. OpenOwnView compiles the delegate that ReadCell uses, so it must
 * return a view before ReadCell is called. The two static methods inspect an editor on each call
 * and need no instance.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Reflection;

namespace ResultsHistory
{
    /// Every access into SSMS's private query-execution objects, in one compiled place.
    ///
    /// Members are opened by name here, resolved once in TryCreate, and a missing member is reported instead of
    /// failing on a type load. Cells are read through Linq.Expressions delegates compiled against interfaces obtained
    /// by name.
    internal sealed class SsmsInternals
    {
        /// <summary>
        /// Every other type name is resolved from the assembly of the editor type passed to
        /// TryCreate.
        /// </summary>
        public const string EditorTypeName = "Microsoft.SqlServer.Management.UI.VSIntegration.Editors.SqlScriptEditorControl";
        const string ResultsControlTypeName = "Microsoft.SqlServer.Management.UI.VSIntegration.Editors.DisplaySQLResultsControl";
        const string GridPageTypeName = "Microsoft.SqlServer.Management.UI.VSIntegration.Editors.GridResultsTabPage";
        const string ContainerTypeName = "Microsoft.SqlServer.Management.QueryExecution.ResultSetAndGridContainer";
        const string ResultSetTypeName = "Microsoft.SqlServer.Management.QueryExecution.QEResultSet";
        const string SqlExecTypeName = "Microsoft.SqlServer.Management.QueryExecution.QESQLExec";
        const string CompletedArgsTypeName = "Microsoft.SqlServer.Management.QueryExecution.ScriptExecutionCompletedEventArgs";
        const string StorageViewIfaceName = "Microsoft.SqlServer.Management.UI.Grid.IStorageView";
        const string DataStorageIfaceName = "Microsoft.SqlServer.Management.UI.Grid.IDataStorage";
        /// <summary>
        /// Used for the one method lookup that does not go through the Find helpers below.
        /// </summary>
        const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Set only in TryCreate; in any instance it returns, all of these are non-null except
        /// _rsServerTypeName.
        /// </summary>
        FieldInfo _editorResultsControl;
        EventInfo _completedEvent;
        PropertyInfo _execMode;
        FieldInfo _gridPage, _containers;
        PropertyInfo _containerResultSet;
        PropertyInfo _rsColumnNames, _rsTotalRows, _rsDataCols, _rsTotalCols;
        FieldInfo _rsStorage;
        FieldInfo _execTextSpan;
        PropertyInfo _completedResult;
        MethodInfo _rsServerTypeName;
        /// <summary>
        /// Compiled on first need in OpenOwnView from the first storage and view seen, then reused
        /// for later calls.
        /// </summary>
        Func<object, object> _getStorageView;
        Func<object, long, int, string> _getCellString;

        /// <summary>
        /// AddCompleted and RemoveCompleted need a delegate of this type; Invoke rejects any other
        /// delegate type.
        /// </summary>
        public Type CompletedHandlerType => _completedEvent.EventHandlerType;

        public static SsmsInternals TryCreate(Type editorType, out string error)
        {
            // Each lookup throws with a type.member message, so the first missing member ends the
            // try and becomes error; a missing m_storage gives "QEResultSet.m_storage".
            FieldInfo F(Type t, string n) => FindField(t, n) ?? throw new MissingMemberException($"{t.Name}.{n}");
            PropertyInfo P(Type t, string n) => FindProp(t, n) ?? throw new MissingMemberException($"{t.Name}.{n}");
            try
            {
                var asm = editorType.Assembly;
                // GetType with throwOnError false returns null, which is turned into a "type ..."
                // exception so it reaches the same catch.
                Type T(string n) => asm.GetType(n, false) ?? throw new MissingMemberException("type " + n);
                var resultsControlType = T(ResultsControlTypeName);
                var resultSetType = T(ResultSetTypeName);
                var s = new SsmsInternals();
                s._editorResultsControl = F(editorType, "m_sqlResultsControl");
                s._completedEvent = FindEvent(resultsControlType, "ScriptExecutionCompleted") ?? throw new MissingMemberException($"{resultsControlType.Name}.ScriptExecutionCompleted");
                s._execMode = P(resultsControlType, "SqlExecutionMode");
                s._gridPage = F(resultsControlType, "m_gridResultsPage");
                s._containers = F(T(GridPageTypeName), "m_gridContainers");
                s._containerResultSet = P(T(ContainerTypeName), "QEResultSet");
                s._rsColumnNames = P(resultSetType, "ColumnNames");
                s._rsTotalRows = P(resultSetType, "TotalNumberOfRows");
                s._rsDataCols = P(resultSetType, "NumberOfDataColumns");
                s._rsTotalCols = P(resultSetType, "TotalNumberOfColumns");
                s._rsStorage = F(resultSetType, "m_storage");
                s._execTextSpan = F(T(SqlExecTypeName), "textSpan");
                s._completedResult = P(T(CompletedArgsTypeName), "ExecutionResult");
                // The only optional member: a null result is logged and GetColumnTypes returns
                // empty strings.
                s._rsServerTypeName = resultSetType.GetMethod("GetServerDataTypeName", Inst, null, new Type[] { typeof(int) }, null);
                if (s._rsServerTypeName == null) Log.Info("QEResultSet.GetServerDataTypeName not found; all columns are shown as text.");
                // both accessors are resolved now, so Add/Remove never throw at wiring time inside editor navigation
                if (s._completedEvent.GetAddMethod(true) == null || s._completedEvent.GetRemoveMethod(true) == null)
                    throw new MissingMemberException("ScriptExecutionCompleted add/remove");
                error = null;
                return s;
            }
            catch (Exception ex)
            {
                // Any exception yields a null instance, with its message passed back to the
                // caller.
                error = ex.Message;
                return null;
            }
        }

        public object GetResultsControl(object editor) => _editorResultsControl.GetValue(editor);

        /// <summary>
        /// Accessors are fetched with nonPublic true, so non-public add and remove methods still
        /// work.
        /// </summary>
        public void AddCompleted(object resultsControl, Delegate handler) => _completedEvent.GetAddMethod(true).Invoke(resultsControl, new object[] { handler });
        public void RemoveCompleted(object resultsControl, Delegate handler) => _completedEvent.GetRemoveMethod(true).Invoke(resultsControl, new object[] { handler });

        /// <summary>
        /// Returns the mode value's text, or null when the property holds null.
        /// </summary>
        public string GetExecutionMode(object resultsControl) => _execMode.GetValue(resultsControl)?.ToString();

        public string GetExecutionResult(EventArgs e) => _completedResult.GetValue(e)?.ToString();

        // the T-SQL batch that just executed: QESQLExec.textSpan.Text.
        public string GetExecutedText(object sqlExec)
        {
            if (sqlExec == null) return null;
            // The live object's type is searched first, with the field resolved in TryCreate as
            // fallback; Text is read by name from whatever type the span is, giving null if it is
            // missing or not a string.
            FieldInfo span = FindField(sqlExec.GetType(), "textSpan") ?? _execTextSpan;
            var v = span.GetValue(sqlExec);
            return v == null ? null : FindProp(v.GetType(), "Text")?.GetValue(v) as string;
        }

        public IList GetContainers(object resultsControl)
        {
            var page = _gridPage.GetValue(resultsControl);
            // Null while the results control has no grid page.
            return page == null ? null : (IList)_containers.GetValue(page);
        }

        public object GetResultSet(object container) => _containerResultSet.GetValue(container);

        /// <summary>
        /// Casts assume ColumnNames is a StringCollection and the counts are long and int; anything
        /// else throws InvalidCastException.
        /// </summary>
        public string[] GetColumnNames(object rs) => ((StringCollection)_rsColumnNames.GetValue(rs)).Cast<string>().ToArray();
        public long GetTotalRows(object rs) => (long)_rsTotalRows.GetValue(rs);
        public int GetDataColumnCount(object rs) => (int)_rsDataCols.GetValue(rs);

        /// <summary>
        /// Returns one entry per column index from 0 to count-1 and never throws for a column: a
        /// missing method, a failing call or a non-string result leaves "" there. With count 3 and
        /// column 1 failing, only index 1 is "".
        /// </summary>
        public string[] GetColumnTypes(object rs, int count)
        {
            var types = new string[count];
            for (int c = 0; c < count; c++)
            {
                try { types[c] = _rsServerTypeName?.Invoke(rs, new object[] { c }) as string ?? ""; }
                catch { types[c] = ""; }
            }
            return types;
        }

        // SSMS's own storage access: IDataStorage.GetStorageView() returns an IStorageView with a random-access 2-arg
        // GetCellDataAsString(row, column).
        public object OpenOwnView(object rs)
        {
            var storage = _rsStorage.GetValue(rs);
            // A result set without storage gives a null view and leaves both delegates uncompiled.
            if (storage == null) return null;
            if (_getStorageView == null)
            {
                var iface = storage.GetType().GetInterface(DataStorageIfaceName) ?? throw new MissingMemberException(DataStorageIfaceName);
                var m = iface.GetMethod("GetStorageView") ?? throw new MissingMemberException($"{DataStorageIfaceName}.GetStorageView");
                // Builds (object s) => (object)((IDataStorage)s).GetStorageView(), so each later
                // call is a direct interface call with no reflection Invoke.
                var p = System.Linq.Expressions.Expression.Parameter(typeof(object));
                _getStorageView = System.Linq.Expressions.Expression.Lambda<Func<object, object>>(
                    System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Convert(p, iface), m), typeof(object)), p).Compile();
            }
            var view = _getStorageView(storage);
            // The cell delegate is built only once a non-null view exists, since its interface is
            // taken from the view's runtime type.
            if (view != null && _getCellString == null)
            {
                var iface = view.GetType().GetInterface(StorageViewIfaceName) ?? throw new MissingMemberException(StorageViewIfaceName);
                // Requests the overload taking a long row and an int column.
                var m = iface.GetMethod("GetCellDataAsString", new Type[] { typeof(long), typeof(int) }) ?? throw new MissingMemberException($"{StorageViewIfaceName}.GetCellDataAsString");
                var v = System.Linq.Expressions.Expression.Parameter(typeof(object));
                var r = System.Linq.Expressions.Expression.Parameter(typeof(long));
                var c = System.Linq.Expressions.Expression.Parameter(typeof(int));
                _getCellString = System.Linq.Expressions.Expression.Lambda<Func<object, long, int, string>>(
                    System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Convert(v, iface), m, r, c), v, r, c).Compile();
            }
            return view;
        }

        /// <summary>
        /// Needs a prior OpenOwnView that returned a view; until then _getCellString is null and
        /// this call throws.
        /// </summary>
        public string ReadCell(object view, long row, int col) => _getCellString(view, row, col);

        /// The editor's own connection when it is safe to borrow it for an export query.
        ///
        /// Refused while the window runs a query, when it is connected to several servers, and when its connection
        /// is missing or not open; the reason is returned in why.
        public static IDbConnection GetWindowConnection(object editor, out string why)
        {
            // Checks run in this order and the first failure sets why.
            why = null;
            if (editor == null) { why = "No query window is active."; return null; }
            // Only an exact true refuses; if the property is absent, the window is treated as idle
            // here.
            var executing = FindProp(editor.GetType(), "IsExecuting")?.GetValue(editor);
            if (executing is true) { why = "The query window is running a query. Wait for it to finish."; return null; }
            var multi = FindProp(editor.GetType(), "IsMultipleServerConnection")?.GetValue(editor);
            if (multi is true) { why = "This query window is connected to several servers. Use a window connected to one server."; return null; }
            var field = FindField(editor.GetType(), "m_connection");
            if (field == null) { why = "This SSMS version does not expose the query window's connection."; return null; }
            // A null value or one that is not an IDbConnection is reported as not connected.
            if (!(field.GetValue(editor) is IDbConnection cn)) { why = "The query window is not connected. Connect it first."; return null; }
            // Any state but Open refuses; a Closed connection gives "The query window's connection
            // is Closed."
            if (cn.State != ConnectionState.Open) { why = $"The query window's connection is {cn.State}. Run any query to reconnect it, then try again."; return null; }
            return cn;
        }

        public static bool IsWindowExecuting(object editor)
        {
            var executing = FindProp(editor?.GetType(), "IsExecuting")?.GetValue(editor);
            // True unless the property reads exactly false, so a null editor or a missing property
            // counts as executing.
            return executing is not false;
        }

        /// <summary>
        /// Walks the type and its base types with DeclaredOnly, because a lookup on the derived
        /// type alone does not return private fields declared in a base class; a null type returns
        /// null.
        /// </summary>
        static FieldInfo FindField(Type t, string name)
        {
            for (; t != null; t = t.BaseType) { var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly); if (f != null) return f; }
            return null;
        }

        static PropertyInfo FindProp(Type t, string name)
        {
            for (; t != null; t = t.BaseType) { var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly); if (p != null) return p; }
            return null;
        }

        /// <summary>
        /// The same base-type walk as FindField, for events.
        /// </summary>
        static EventInfo FindEvent(Type t, string name)
        {
            for (; t != null; t = t.BaseType) { var e = t.GetEvent(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly); if (e != null) return e; }
            return null;
        }
    }
}
