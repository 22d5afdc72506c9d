/*
 * Tests TempTableLoader on a live SqlConnection. Each Job describes a two-column temp table whose
 * rows come from an enumerable stored in SheetInfo.Tag. Run gives the loader a factory that wraps
 * that enumerable in Rows, and Q and Exists then query the session to check what was created,
 * replaced, dropped or refused.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using SqlServerStandIn;
using Xunit;

namespace ResultsHistory.Tests
{
    public class TempTableLoaderTests
    {
        // Rows given to a job through SheetInfo.Tag.
        sealed class Rows : ImportRows
        {
            /// <summary>
            /// Enumerator over the rows carried in info.Tag, started once for each Rows instance.
            /// </summary>
            readonly IEnumerator<object[]> _rows;
            public Rows(ExcelImport.SheetInfo info) : base(info, CancellationToken.None) { _rows = ((IEnumerable<object[]>)info.Tag).GetEnumerator(); }
            protected override bool ReadRow(object[] values)
            {
                if (!_rows.MoveNext()) return false;
                // Each row array is copied into the loader's buffer from index 0, so a row may not
                // be longer than that buffer.
                _rows.Current.CopyTo(values, 0);
                return true;
            }
        }

        /// <summary>
        /// The default job has id as an integer and name as text of at most 5 characters, with the
        /// single row (1, "a") unless rows are given.
        /// </summary>
        static TempTableLoader.Job Job(string name, IEnumerable<object[]> rows = null) => new TempTableLoader.Job
        {
            TempName = name,
            Info = new ExcelImport.SheetInfo
            {
                Sheet = name,
                Tag = rows ?? new[] { new object[] { 1, "a" } },
                Columns =
                {
                    new ExcelImport.Column { Ordinal = 0, Name = "id", Kind = ExcelImport.Kind.Integer },
                    new ExcelImport.Column { Ordinal = 1, Name = "name", Kind = ExcelImport.Kind.Text, MaxTextLength = 5 },
                }
            }
        };

        static List<TempTableLoader.Job> Run(DbConnection conn, bool replace, params TempTableLoader.Job[] jobs) => Run(conn, replace, CancellationToken.None, jobs);

        static List<TempTableLoader.Job> Run(DbConnection conn, bool replace, CancellationToken ct, params TempTableLoader.Job[] jobs)
        {
            // The factory ignores its second argument and reads rows from each sheet's Tag. Every
            // job must end Done, whatever its outcome.
            TempTableLoader.Run(conn, (info, c) => new Rows(info), jobs, replace, ct);
            Assert.All(jobs, j => Assert.True(j.Done));
            return jobs.ToList();
        }

        static object Q(DbConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// OBJECT_ID returns an int only when the temp table exists in this session, otherwise
        /// NULL, which fails the is int check. The name is quoted as an identifier first and then
        /// as a string literal.
        /// </summary>
        static bool Exists(DbConnection conn, string name) => Q(conn, "SELECT OBJECT_ID(" + ExcelImport.Literal("tempdb.." + ExcelImport.Quote(name)) + ");") is int;

        [Fact]
        public void PreflightStopsBadNamesOpenTransactionsAndExistingTables()
        {
            var conn = new SqlConnection();
            conn.Close(); // any SQL would now throw: a bad name must stop Preflight first
            // The second job's bad name is reported even though the first job is valid, and before
            // any SQL reaches the closed connection.
            Assert.Equal("\"x\": Temp table names must start with #. Only temp tables can be created.",
                         TempTableLoader.Preflight(conn, new[] { Job("#ok"), Job("x") }, true));

            conn.Open();
            Q(conn, "BEGIN TRAN");
            // An open transaction is refused, and the message shows its @@TRANCOUNT.
            Assert.Contains("(@@TRANCOUNT = 1)", TempTableLoader.Preflight(conn, new[] { Job("#a") }, true));
            Q(conn, "ROLLBACK");

            // a name that needs ]] and '' in SQL text
            Run(conn, false, Job("#o'k]x"), Job("#b"));
            var jobs = new[] { Job("#o'k]x"), Job("#new"), Job("#b") };
            // Only the tables that exist are listed, in job order, so #new is absent. With replace
            // the same jobs pass.
            Assert.Equal("These temp tables already exist in this session: #o'k]x, #b. Rename them, or tick \"Replace temp tables that already exist\".",
                         TempTableLoader.Preflight(conn, jobs, false));
            Assert.Null(TempTableLoader.Preflight(conn, jobs, true));
            Assert.Null(TempTableLoader.Preflight(conn, new[] { Job("#new") }, false));
        }

        [Fact]
        public void RunCreatesReplacesAndFailsOnlyTheJobWhoseTableExists()
        {
            var conn = new SqlConnection();
            Q(conn, "SET IMPLICIT_TRANSACTIONS ON;");
            var jobs = Run(conn, false, Job("#a", new[] { new object[] { 1, "x" }, new object[] { 2, DBNull.Value }, new object[] { 3, "z" } }), Job("#b"));
            // The result text is not pluralised: one row reads Created, 1 rows.
            Assert.Equal(new[] { "Created, 3 rows", "Created, 1 rows" }, jobs.Select(j => j.Result));
            Assert.Equal(3L, jobs[0].Rows);
            Assert.True(jobs[0].Ok);
            // switched off for the load (a CREATE would have opened a transaction), then back on
            Assert.Equal(0, Q(conn, "SELECT @@TRANCOUNT;"));
            // 2 is the IMPLICIT_TRANSACTIONS bit of @@OPTIONS, so the session's setting survives
            // the load.
            Assert.Equal(2, (int)Q(conn, "SELECT @@OPTIONS;") & 2);

            // replace drops the old table first
            Assert.Equal("Created, 2 rows", Run(conn, true, Job("#a", new[] { new object[] { 7, "p" }, new object[] { 8, "q" } }))[0].Result);

            // without replace an existing table fails that job only, and is left as it was
            jobs = Run(conn, false, Job("#a"), Job("#c"));
            // The server's own error text follows Failed:.
            Assert.Equal("Failed: There is already an object named '#a' in the database.", jobs[0].Result);
            Assert.False(jobs[0].Ok);
            Assert.Equal("Created, 1 rows", jobs[1].Result);
            // #a still holds the two rows written by the replacing load.
            Assert.Equal(2L, Q(conn, "SELECT COUNT_BIG(*) FROM [#a];"));
        }

        /// <summary>
        /// Yields one good row and then throws, like a reader that fails partway through.
        /// </summary>
        static IEnumerable<object[]> Throwing(Exception ex)
        {
            yield return new object[] { 1, "a" };
            throw ex;
        }

        [Fact]
        public void FailingLoadDropsItsTableAndReportsTheFirstLine()
        {
            var conn = new SqlConnection();
            var jobs = Run(conn, false,
                Job("#conv", new[] { new object[] { 1, "a" }, new object[] { "x", "b" } }),
                Job("#reader", Throwing(new InvalidDataException("Row 2 is broken.\r\nDetails follow."))));
            Assert.Equal(new[]
            {
                "Failed: Failed to convert parameter value from a String to a Int32.",
                "Failed: Row 2 is broken.",
            }, jobs.Select(j => j.Result));
            // A failed load drops its table, so neither table exists afterwards.
            Assert.All(jobs, j => Assert.False(Exists(conn, j.TempName)));
        }

        [Fact]
        public void CancelledLoadIsNotCreatedAndLaterJobsAreNotLoaded()
        {
            var conn = new SqlConnection();
            var cts = new CancellationTokenSource();
            // Cancels the token after the first row, so the first load stops partway through its
            // table.
            IEnumerable<object[]> Cancelling()
            {
                yield return new object[] { 1, "a" };
                cts.Cancel();
                cts.Token.ThrowIfCancellationRequested();
            }
            var jobs = Run(conn, false, cts.Token, Job("#a", Cancelling()), Job("#b"));
            // The cancelled table is not left behind, and later jobs are skipped with a result of
            // their own.
            Assert.Equal(new[] { "Cancelled, not created", "Not loaded (cancelled)" }, jobs.Select(j => j.Result));
            Assert.False(Exists(conn, "#a"));
            Assert.False(Exists(conn, "#b"));
        }
    }
}
