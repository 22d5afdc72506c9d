// Stands in for SQL Server and its SqlClient (a query window's connection and SqlBulkCopy): an in-memory
// session holding its own #temp tables, answering the few statement shapes the temp-table import sends,
// SELECT TOP (n) * (the statement the import dialog, src/ExcelImportWindow.cs, offers the user to read a
// table back), and BEGIN TRAN and ROLLBACK (what a user types around a load with the start's sql action).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>An error the server would raise.</summary>
    public sealed class SqlException : DbException
    {
        public SqlException(string message) : base(message) { }
    }

    /// <summary>One session: its #temp tables, @@TRANCOUNT and @@OPTIONS.</summary>
    public sealed class SqlConnection : DbConnection
    {
        sealed class Table
        {
            public int Id;
            public string[] Types;
            public DataTable Data = new DataTable { Locale = CultureInfo.InvariantCulture };
        }

        const string Name = @"\[((?:[^\]]|\]\])+)\]", Lit = @"N'((?:[^']|'')*)'";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex TypeRe = new Regex(@"^(\w+)(?:\s*\(\s*(\d+|max)\s*(?:,\s*(\d+)\s*)?\))?$", RegexOptions.IgnoreCase);
        static readonly Regex ColumnRe = new Regex(@"\G\s*" + Name + @"\s+(\w+(?:\s*\([^)]*\))?)\s+NULL\s*(,|$)", RegexOptions.IgnoreCase);
        static int _nextId = -1200000;

        readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        readonly (Regex, Func<Match, object>)[] _statements;
        /// <summary>
        /// A new connection starts Open here, while a real SqlConnection starts Closed and needs
        /// Open() first.
        /// </summary>
        ConnectionState _state = ConnectionState.Open;
        int _tranCount, _options = 5496; // SSMS's default SET options; bit 2 is IMPLICIT_TRANSACTIONS

        public SqlConnection()
        {
            Regex S(string p) => new Regex(@"^\s*" + p + @"\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            _statements = new (Regex, Func<Match, object>)[]
            {
                (S(@"SELECT\s+@@TRANCOUNT"), m => _tranCount),
                (S(@"SELECT\s+@@OPTIONS"), m => _options),
                (S(@"BEGIN\s+TRAN(?:SACTION)?"), m => Set(_tranCount + 1, _options)),
                (S(@"ROLLBACK(?:\s+TRAN(?:SACTION)?)?"), m => _tranCount > 0 ? Set(0, _options)
                    : throw new SqlException("The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.")),
                (S(@"SET\s+IMPLICIT_TRANSACTIONS\s+(ON|OFF)"), m => Set(_tranCount, m.Groups[1].Value.ToUpperInvariant() == "ON" ? _options | 2 : _options & ~2)),
                (S(@"SELECT\s+OBJECT_ID\s*\(\s*" + Lit + @"\s*\)"), m => Find(TempdbName(m.Groups[1].Value))?.Id ?? (object)DBNull.Value),
                (S(@"IF\s+OBJECT_ID\s*\(\s*" + Lit + @"\s*\)\s+IS\s+NOT\s+NULL\s+DROP\s+TABLE\s+" + Name), m =>
                    Find(TempdbName(m.Groups[1].Value)) == null ? null : Drop(Unquote(m.Groups[2].Value))),
                (S(@"CREATE\s+TABLE\s+" + Name + @"\s*\((.*)\)"), m => Create(Unquote(m.Groups[1].Value), m.Groups[2].Value)),
                (S(@"SELECT\s+COUNT_BIG\s*\(\s*\*\s*\)\s+FROM\s+" + Name), m => (long)Get(Unquote(m.Groups[1].Value)).Data.Rows.Count),
                (S(@"SELECT\s+TOP\s*\(\s*(\d+)\s*\)\s+\*\s+FROM\s+" + Name), m =>
                {
                    var data = Get(Unquote(m.Groups[2].Value)).Data;
                    var top = data.Clone();
                    foreach (DataRow row in data.Rows.Cast<DataRow>().Take(int.Parse(m.Groups[1].Value, Inv))) top.ImportRow(row);
                    return top;
                }),
            };
        }

        /// <summary>
        /// Both accessors throw, unlike SqlClient, where the connection string can be read and set.
        /// </summary>
        public override string ConnectionString { get => throw new NotSupportedException("The SQL Server stand-in has no connection string."); set => throw new NotSupportedException("The SQL Server stand-in has no connection string."); }
        // the import dialog names the session's server and database
        public override string Database => "master";
        public override string DataSource => "localhost";
        /// <summary>
        /// Throws, unlike SqlClient, which returns the server's version string once the connection
        /// is open.
        /// </summary>
        public override string ServerVersion => throw new NotSupportedException("The SQL Server stand-in has no server version.");
        public override ConnectionState State => _state;
        /// <summary>
        /// Only sets the state: nothing is contacted, and a second call does not throw, unlike
        /// SqlClient, which throws when the connection is already open.
        /// </summary>
        public override void Open() => _state = ConnectionState.Open;

        /// <summary>Ends the session: its temp tables go with it.</summary>
        public override void Close()
        {
            _tables.Clear();
            _tranCount = 0;
            _state = ConnectionState.Closed;
        }

        /// <summary>
        /// Throws, unlike SqlClient, which switches the open connection to the named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException("The SQL Server stand-in has one database.");
        /// <summary>
        /// Throws, unlike SqlClient's BeginTransaction, which starts a server transaction.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException("The SQL Server stand-in takes transactions as BEGIN TRAN statements.");
        protected override DbCommand CreateDbCommand() => new SqlCommand { Connection = this };

        /// <summary>Runs one statement: a scalar, a DataTable of rows, or null.</summary>
        internal object Execute(string sql)
        {
            if (_state != ConnectionState.Open)
                throw new InvalidOperationException("The connection's current state is closed.");
            foreach (var (re, run) in _statements)
            {
                // A null command text becomes an empty string, so it fails below as an unsupported
                // statement. SqlClient instead throws InvalidOperationException because
                // CommandText has not been initialized.
                var m = re.Match(sql ?? "");
                if (m.Success) return run(m);
            }
            // Only the fixed statement shapes listed in the constructor run; SQL Server would run
            // any T-SQL text.
            throw new NotSupportedException("The SQL Server stand-in does not run this statement: " + sql);
        }

        static string Unquote(string name) => name.Replace("]]", "]");

        // 'tempdb..[#name]' as ExcelImport.Literal and Quote write it
        static string TempdbName(string literal)
        {
            var m = Regex.Match(literal.Replace("''", "'"), @"^tempdb\.\." + Name + "$", RegexOptions.IgnoreCase);
            return m.Success ? Unquote(m.Groups[1].Value) : throw new NotSupportedException("The SQL Server stand-in knows only tempdb..[#name], not: " + literal);
        }

        object Set(int tranCount, int options)
        {
            _tranCount = tranCount;
            _options = options;
            return null;
        }

        Table Find(string name) => _tables.TryGetValue(name, out var t) ? t : null;
        Table Get(string name)
        {
            var t = Find(name) ?? throw new SqlException("Invalid object name '" + name + "'.");
            Touch();
            return t;
        }

        // With IMPLICIT_TRANSACTIONS ON, the first statement touching a table opens a transaction.
        void Touch()
        {
            if ((_options & 2) != 0 && _tranCount == 0) _tranCount = 1;
        }

        object Drop(string name)
        {
            if (!_tables.Remove(name)) throw new SqlException("Cannot drop the table '" + name + "', because it does not exist or you do not have permission.");
            Touch();
            return null;
        }

        object Create(string name, string columnList)
        {
            if (!name.StartsWith("#") || name.StartsWith("##")) throw new NotSupportedException("The SQL Server stand-in creates only local #temp tables: " + name);
            if (name.Length > 116) throw new SqlException("The object or column name starting with '" + name.Substring(0, 116) + "' is too long. The maximum length is 116 characters.");
            if (_tables.ContainsKey(name)) throw new SqlException("There is already an object named '" + name + "' in the database.");
            var t = new Table();
            var types = new List<string>();
            int at = 0;
            for (var m = ColumnRe.Match(columnList); m.Success; m = m.NextMatch())
            {
                string col = Unquote(m.Groups[1].Value), type = m.Groups[2].Value.ToLowerInvariant().Replace(" ", "");
                if (t.Data.Columns.Contains(col)) throw new SqlException("Column names in each table must be unique. Column name '" + col + "' in table '" + name + "' is specified more than once.");
                t.Data.Columns.Add(col, ClrType(type, types.Count + 1));
                types.Add(type);
                at = m.Index + m.Length;
            }
            if (at < columnList.Length || types.Count == 0) throw new NotSupportedException("The SQL Server stand-in reads only ([col] type NULL, ...) column lists: " + columnList);
            t.Types = types.ToArray();
            t.Id = _nextId--;
            _tables.Add(name, t);
            Touch();
            return null;
        }

        // The CLR type a SQL type's values are held as; an unknown type or a size out of range fails as CREATE TABLE does.
        static Type ClrType(string type, int ordinal)
        {
            var m = TypeRe.Match(type);
            string baseType = m.Groups[1].Value, size = m.Groups[2].Value;
            int n = size == "" || size == "max" ? -1 : int.Parse(size, Inv);
            int scale = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, Inv) : 0;
            bool ok(int lo, int hi) => n == -1 ? !m.Groups[3].Success : n >= lo && n <= hi && !m.Groups[3].Success;
            bool valid;
            Type clr;
            switch (baseType)
            {
                case "bit": clr = typeof(bool); valid = size == ""; break;
                case "tinyint": clr = typeof(byte); valid = size == ""; break;
                case "smallint": clr = typeof(short); valid = size == ""; break;
                case "int": clr = typeof(int); valid = size == ""; break;
                case "bigint": clr = typeof(long); valid = size == ""; break;
                case "real": clr = typeof(float); valid = size == ""; break;
                case "float": clr = typeof(double); valid = size == ""; break;
                case "decimal": clr = typeof(decimal); valid = size != "max" && (size == "" || n >= 1 && n <= 38 && scale <= n); break;
                case "date": clr = typeof(DateTime); valid = size == ""; break;
                case "datetime2": clr = typeof(DateTime); valid = size != "max" && ok(0, 7); break;
                case "time": clr = typeof(TimeSpan); valid = size != "max" && ok(0, 7); break;
                case "uniqueidentifier": clr = typeof(Guid); valid = size == ""; break;
                case "varbinary": clr = typeof(byte[]); valid = ok(1, 8000); break;
                case "nvarchar": clr = typeof(string); valid = ok(1, 4000); break;
                default: throw new SqlException("Column, parameter, or variable #" + ordinal + ": Cannot find data type " + type + ".");
            }
            return valid ? clr : throw new SqlException("Column, parameter, or variable #" + ordinal + ": the size or precision of " + type + " is not valid.");
        }

        /// <summary>SqlBulkCopy.WriteToServer: every row, converted to the column types; all rows or none.</summary>
        internal void BulkLoad(string destination, IDataReader reader)
        {
            var dm = Regex.Match(destination ?? "", "^" + Name + "$");
            var t = Find(dm.Success ? Unquote(dm.Groups[1].Value) : destination ?? "")
                    ?? throw new InvalidOperationException("Cannot access destination table '" + destination + "'.");
            if (reader.FieldCount != t.Types.Length)
                throw new InvalidOperationException("The given ColumnMapping does not match up with any column in the source or destination.");
            Touch();
            var types = t.Types.Select(x => TypeRe.Match(x)).ToArray();   // each column's type, parsed once
            var rows = new List<DataRow>();
            var values = new object[reader.FieldCount];
            while (reader.Read())
            {
                reader.GetValues(values);
                var row = t.Data.NewRow();
                for (int i = 0; i < values.Length; i++)
                {
                    var v = values[i];
                    try
                    {
                        row[i] = v == null || v is DBNull ? DBNull.Value : Convert(v, types[i], t.Data.Columns[i].DataType);
                    }
                    catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
                    {
                        throw new InvalidOperationException(string.Format(Inv, "The given value '{0}' of type {1} from the data source cannot be converted to type {2} for Column {3} [{4}] Row {5}.",
                            v, v.GetType().Name, types[i].Groups[1].Value, i, t.Data.Columns[i].ColumnName, rows.Count + 1),
                            ex is ArgumentException ? ex : new InvalidCastException("Failed to convert parameter value from a " + v.GetType().Name + " to a " + t.Data.Columns[i].DataType.Name + ".", ex));
                    }
                }
                rows.Add(row);
            }
            foreach (var row in rows) t.Data.Rows.Add(row);
        }

        static object Convert(object v, Match m, Type clr)
        {
            int.TryParse(m.Groups[2].Value, NumberStyles.None, Inv, out int n);
            // datetime2(p) and time(p) keep p fractional digits (7 when none), rounded half up as SQL Server rounds;
            // a time rounded up to 24:00 wraps to 00:00
            long round(long ticks) { long unit = (long)Math.Pow(10, 7 - (m.Groups[2].Success ? n : 7)); return (ticks + unit / 2) / unit * unit; }
            if (clr == typeof(string) || clr == typeof(byte[]))
            {
                object value = clr == typeof(string) ? System.Convert.ToString(v, Inv) : (object)(byte[])v;
                int length = value is string s ? s.Length : ((byte[])value).Length;
                if (n > 0 && length > n) throw new ArgumentException("String or binary data would be truncated.");
                return value;
            }
            if (clr == typeof(decimal))
            {
                int p = n > 0 ? n : 18, scale = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, Inv) : 0;
                decimal d = Math.Round(System.Convert.ToDecimal(v, Inv), scale, MidpointRounding.AwayFromZero);
                if (p - scale < 29 && Math.Abs(d) >= (decimal)Math.Pow(10, p - scale)) throw new ArgumentException("Parameter value '" + v + "' is out of range.");
                return d;
            }
            if (clr == typeof(TimeSpan))
            {
                var ts = v is TimeSpan x ? x : TimeSpan.Parse(System.Convert.ToString(v, Inv), Inv);
                return ts >= TimeSpan.Zero && ts < TimeSpan.FromDays(1) ? new TimeSpan(round(ts.Ticks) % TimeSpan.TicksPerDay) : throw new OverflowException("SqlDbType.Time overflow. Value '" + ts + "' is out of range. Must be between 00:00:00.0000000 and 23:59:59.9999999.");
            }
            if (clr == typeof(Guid)) return v is Guid g ? g : new Guid(System.Convert.ToString(v, Inv));
            var converted = System.Convert.ChangeType(v, clr, Inv);
            return m.Value == "date" ? ((DateTime)converted).Date : converted is DateTime dt ? dt.AddTicks(round(dt.Ticks) - dt.Ticks) : converted;
        }
    }

    public sealed class SqlCommand : DbCommand
    {
        public override string CommandText { get; set; }
        /// <summary>
        /// The timeout is stored but never read, so no command here ever times out.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        /// <summary>
        /// Throws, unlike SqlClient, whose commands take parameters.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection => throw new NotSupportedException("The SQL Server stand-in takes no parameters.");
        protected override DbParameter CreateDbParameter() => throw new NotSupportedException("The SQL Server stand-in takes no parameters.");
        /// <summary>
        /// Throws, unlike SqlClient, where Cancel tries to cancel the running command and does
        /// nothing when there is nothing to cancel.
        /// </summary>
        public override void Cancel() => throw new NotSupportedException("The SQL Server stand-in does not cancel commands.");
        /// <summary>
        /// Throws, unlike SqlClient, which makes a prepared version of the command on the server.
        /// </summary>
        public override void Prepare() => throw new NotSupportedException("The SQL Server stand-in does not prepare commands.");

        DataTable Run()
        {
            var result = ((SqlConnection)Connection).Execute(CommandText);
            if (result == null || result is DataTable) return (DataTable)result;
            var table = new DataTable();
            table.Columns.Add("", result is DBNull ? typeof(int) : result.GetType());
            table.Rows.Add(result);
            return table;
        }

        public override int ExecuteNonQuery()
        {
            Run();
            return -1;
        }

        public override object ExecuteScalar()
        {
            var table = Run();
            return table != null && table.Rows.Count > 0 ? table.Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => (Run() ?? new DataTable()).CreateDataReader();
    }

    /// <summary>Bulk-loads a reader's rows into a table of its connection's session.</summary>
    public sealed class SqlBulkCopy : IDisposable
    {
        readonly SqlConnection _connection;

        public SqlBulkCopy(SqlConnection connection)
        {
            _connection = connection;
        }

        public string DestinationTableName { get; set; }
        /// <summary>
        /// BulkCopyTimeout and EnableStreaming are stored but never read: the load has no time
        /// limit and does not stream.
        /// </summary>
        public int BulkCopyTimeout { get; set; } = 30;
        public bool EnableStreaming { get; set; }

        /// <summary>An exception from the reader passes through unchanged.</summary>
        public void WriteToServer(IDataReader reader) => _connection.BulkLoad(DestinationTableName, reader);

        public void Dispose() { }
    }
}
