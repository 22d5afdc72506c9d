/*
 * Loads imported sheets into #temp tables on the caller's open connection, in two steps. Preflight
 * checks names, open transactions and name clashes, and returns a message. Run then creates, fills
 * and counts each table in the jobs' order, recording each outcome on its Job rather than
 * throwing. Scalar and Exec run plain SQL text with a 60-second timeout. BulkCopy reaches
 * SqlBulkCopy by reflection from the connection's assembly. Job objects are read by whoever shows
 * progress while Run updates Current, Done and Result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ResultsHistory
{
    /// <summary>
    /// Creates local temp tables from imported tables on the query window's own connection,
    /// so each new #table is visible in that session.
    /// Plain IDbConnection/IDbCommand plus SqlBulkCopy found by reflection: no reference to SqlClient.
    /// </summary>
    internal static class TempTableLoader
    {
        /// <summary>
        /// One sheet to load. Run writes Current, Done, Ok, Rows and Result. Current is volatile so
        /// another thread reading it sees the reader that is in use now.
        /// </summary>
        public sealed class Job
        {
            public ExcelImport.SheetInfo Info;
            public string TempName;
            public volatile ImportRows Current; // the rows being fed now
            public bool Done;
            public bool Ok;
            public long Rows;
            public string Result; // "Not loaded (cancelled)" / "Created, N rows" / "Cancelled, not created" / "Failed: ..."
        }

        /// <summary>What would stop the load before anything is created (null = can go).</summary>
        public static string Preflight(IDbConnection conn, IList<Job> jobs, bool replace)
        {
            // Names are checked before any SQL runs, and the first bad name stops the check.
            foreach (var job in jobs)
            {
                string problem = ExcelImport.ValidateTempName(job.TempName);
                if (problem != null)
                {
                    return "\"" + job.TempName + "\": " + problem;
                }
            }

            // A non-zero @@TRANCOUNT means this session already has an open transaction.
            int trancount = Convert.ToInt32(Scalar(conn, "SELECT @@TRANCOUNT;"));
            if (trancount > 0)
            {
                return string.Format("This query window has an open transaction (@@TRANCOUNT = {0}). Commit or roll it back first: bulk loading can't run inside it.", trancount);
            }

            if (!replace)
            {
                // The name is quoted as an identifier, prefixed with tempdb.., and then made a
                // string literal. OBJECT_ID returns an int for an existing table and DBNull
                // otherwise, so "is int" picks out the clashes. This runs one query per job.
                var exists = jobs.Where(j => Scalar(conn, "SELECT OBJECT_ID(" + ExcelImport.Literal("tempdb.." + ExcelImport.Quote(j.TempName)) + ");") is int)
                                 .Select(j => j.TempName).ToList();
                if (exists.Count > 0)
                {
                    return "These temp tables already exist in this session: " + string.Join(", ", exists) + ". Rename them, or tick \"Replace temp tables that already exist\".";
                }
            }
            return null;
        }

        public static void Run(IDbConnection conn, Func<ExcelImport.SheetInfo, CancellationToken, ImportRows> openRows,
                               IList<Job> jobs, bool replace, CancellationToken ct)
        {
            // validated by Preflight; re-checked before anything is dropped
            foreach (var job in jobs)
            {
                // Checked again because, with replace set, the names go into DROP TABLE, and Run
                // can be called without Preflight.
                if (ExcelImport.ValidateTempName(job.TempName) != null)
                {
                    throw new ArgumentException("Only local #temp tables can be created: " + job.TempName);
                }
            }

            // Switch implicit transactions off for the load and restore them afterwards.
            bool restore = (Convert.ToInt32(Scalar(conn, "SELECT @@OPTIONS;")) & 2) != 0; // IMPLICIT_TRANSACTIONS
            // With implicit transactions on, the first CREATE or DROP would open a transaction
            // that stays open until it is committed.
            if (restore)
            {
                Exec(conn, "SET IMPLICIT_TRANSACTIONS OFF;");
            }
            try
            {
                foreach (var job in jobs)
                {
                    // After a cancel, the remaining jobs are still marked Done, so a watcher sees
                    // every job finish.
                    if (ct.IsCancellationRequested)
                    {
                        job.Result = "Not loaded (cancelled)";
                        job.Done = true;
                        continue;
                    }
                    string quoted = ExcelImport.Quote(job.TempName);
                    // Lets the catch drop only a table this job created. A failure in DROP or
                    // CREATE leaves nothing of this job to remove.
                    bool created = false;
                    try
                    {
                        if (replace)
                        {
                            // The IF OBJECT_ID guard lets replace work for names that don't exist
                            // yet.
                            Exec(conn, "IF OBJECT_ID(" + ExcelImport.Literal("tempdb.." + quoted) + ") IS NOT NULL DROP TABLE " + quoted + ";");
                        }
                        Exec(conn, ExcelImport.CreateTableSql(job.TempName, job.Info.Columns));
                        created = true;
                        // The same token reaches the row reader, so cancelling stops the feed. The
                        // using disposes the reader before the table is counted.
                        using (var rows = openRows(job.Info, ct))
                        {
                            job.Current = rows;
                            BulkCopy(conn, quoted, rows);
                        }
                        // Rows is the server's COUNT_BIG of the finished table, not a count kept
                        // by the reader.
                        job.Rows = Convert.ToInt64(Scalar(conn, "SELECT COUNT_BIG(*) FROM " + quoted + ";"));
                        job.Ok = true;
                        job.Result = string.Format("Created, {0:N0} rows", job.Rows);
                    }
                    catch (Exception ex)
                    {
                        // A failure of this clean-up drop is swallowed, so the reported result is
                        // the original error.
                        if (created) // drop a part-loaded table
                        {
                            try
                            {
                                Exec(conn, "IF OBJECT_ID(" + ExcelImport.Literal("tempdb.." + quoted) + ") IS NOT NULL DROP TABLE " + quoted + ";");
                            }
                            catch { }
                        }
                        // The job counts as cancelled if the token fired, or if the exception or
                        // its inner exception is OperationCanceledException. Otherwise Result
                        // shows the first line of the inner message when there is one.
                        job.Result = ct.IsCancellationRequested || ex is OperationCanceledException
                                     || ex.InnerException is OperationCanceledException ? "Cancelled, not created"
                                                                                       : "Failed: " + ExcelImport.FirstLine((ex.InnerException ?? ex).Message);
                    }
                    finally
                    {
                        // Runs on success and on failure, so every job that reached the try ends
                        // with Done set and Current cleared.
                        job.Current = null;
                        job.Done = true;
                    }
                }
            }
            finally
            {
                // Restored after all jobs, even when one throws. A failed restore is logged, not
                // thrown, so it can't hide the load results.
                if (restore)
                {
                    try
                    {
                        Exec(conn, "SET IMPLICIT_TRANSACTIONS ON;");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("restore IMPLICIT_TRANSACTIONS", ex);
                    }
                }
            }
        }

        /// <summary>
        /// SqlBulkCopy from the connection's own assembly, found by reflection: streams the rows
        /// with no timeout.
        /// </summary>
        private static void BulkCopy(IDbConnection conn, string table, IDataReader rows)
        {
            // Looks up "<connection namespace>.SqlBulkCopy" in the connection's own assembly. For
            // example, a System.Data.SqlClient connection gets System.Data.SqlClient.SqlBulkCopy.
            Type connType = conn.GetType();
            Type copyType = connType.Assembly.GetType(connType.Namespace + ".SqlBulkCopy", false)
                            ?? throw new NotSupportedException("SqlBulkCopy was not found next to " + connType.FullName + ".");
            // Built on the existing connection, so the copy runs in the same session that can see
            // the #table.
            var copy = Activator.CreateInstance(copyType, conn);
            try
            {
                copyType.GetProperty("DestinationTableName").SetValue(copy, table, null);
                // 0 means the bulk copy never times out.
                copyType.GetProperty("BulkCopyTimeout").SetValue(copy, 0, null);
                // The null-conditional sets EnableStreaming only where the type has that property.
                copyType.GetProperty("EnableStreaming")?.SetValue(copy, true, null);
                var writeMethod = copyType.GetMethod("WriteToServer", new Type[] { typeof(IDataReader) })
                                  ?? throw new NotSupportedException("SqlBulkCopy.WriteToServer(IDataReader) was not found.");
                try
                {
                    writeMethod.Invoke(copy, new object[] { rows });
                }
                catch (TargetInvocationException tie) when (tie.InnerException != null)
                {
                    // Unwraps the reflection wrapper so Run's catch sees the provider's exception
                    // and message.
                    throw tie.InnerException;
                }
            }
            finally
            {
                (copy as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there are no rows.
        /// </summary>
        private static object Scalar(IDbConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 60;
                return cmd.ExecuteScalar();
            }
        }

        private static void Exec(IDbConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 60;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
