/*
 * Restores one database in two stages. First, over a connection to template1, it ends the
 * database's other sessions, drops the database and creates it empty from template0. Then, with
 * that connection closed, it runs pg_restore from the server's PostgreSQL bin folder against the
 * same port and user. A non-zero exit code becomes an InvalidOperationException that carries
 * pg_restore's error output.
 */
using System;
using System.Diagnostics;
using Npgsql;
using PostgresSchemaUpgrade.Services;

namespace altetro
{
    /// <summary>
    /// Restores one database from its pg_dump folder: the database of that name is dropped if
    /// present, created anew and filled by pg_restore. altetro's restore and eltarix's executor
    /// both restore through it.
    /// </summary>
    public static class PostgresDbRestore
    {
        public static void Restore(TraceSource trace, string rootDir, string port, string user, string dbName, string dumpDir)
        {
            // Connects to template1 because PostgreSQL will not drop the database a session is
            // connected to, and this holds for restoring postgres itself too.
            using (NpgsqlConnection connection = PostgresDatabaseCollection.Open(port, user, "template1"))
            {
                Drop(connection, dbName);
                // template0 gives a database with no objects, so pg_restore does not run into
                // existing ones.
                execute(connection, "CREATE DATABASE " + quote(dbName) + " TEMPLATE template0");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(new DirectoryHelper(rootDir).GetPostgresBinPath("pg_restore.exe"));
            startInfo.ArgumentList.Add("--host=127.0.0.1");
            startInfo.ArgumentList.Add("--port=" + port);
            startInfo.ArgumentList.Add("--username=" + user);
            startInfo.ArgumentList.Add("--no-password");
            startInfo.ArgumentList.Add("--dbname=" + dbName);
            startInfo.ArgumentList.Add(dumpDir);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;
            trace.TraceEvent(TraceEventType.Verbose, 0, string.Format("pg_restore|{0}|{1}", dbName, dumpDir));
            using (Process process = Process.Start(startInfo))
            {
                // The error output is read to its end before waiting, so a full pipe cannot stall
                // the process; that text then goes into the exception message.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(string.Format("pg_restore databáze {0} skončil s kódem {1}: {2}", dbName, process.ExitCode, errors.Trim()));
                }
            }
        }

        /// <summary>
        /// Drops the database if present, ending its sessions first.
        /// </summary>
        public static void Drop(NpgsqlConnection connection, string dbName)
        {
            // Ends every other session on the database, sparing this connection's own backend,
            // because DROP DATABASE fails while sessions remain.
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @name AND pid <> pg_backend_pid()", connection))
            {
                command.Parameters.AddWithValue("name", dbName);
                command.ExecuteNonQuery();
            }
            execute(connection, "DROP DATABASE IF EXISTS " + quote(dbName));
        }

        private static void execute(NpgsqlConnection connection, string sql)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static string quote(string identifier)
        {
            // Names are built into the SQL as quoted identifiers, since parameters cannot stand
            // for them. An embedded quote is doubled, so ab"c becomes "ab""c".
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }
    }
}
