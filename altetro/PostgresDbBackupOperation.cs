/*
 * Runs pg_dump for one database in directory format. The output goes into a folder named after the
 * database under the temporary backup root. The constructor resolves the server root and the
 * PostgreSQL port and throws if either is null. Execute starts pg_dump and streams its output into
 * the reporter. It waits for either cancellation or process exit; on cancellation it kills pg_dump
 * and throws OperationCanceledException. After a normal exit it records size, duration, table
 * count and success. A nonzero exit code is reported as a warning and recorded, not thrown.
 */
using System;
using System.Text;
using System.IO;
using PostgresSchemaUpgrade.Services;
using System.Diagnostics;
using System.Xml;
using System.Threading;
using System.Text.RegularExpressions;

namespace altetro
{
    public class PostgresDbBackupOperation : ISubOperation
    {
        private string backupDir;
        private string dbName;
        private DirectoryHelper directoryHelper;
        private string pgPort;
        private readonly BackupReporter reporter;
        // Odhalování skutečných chyb/varování mezi spoustou DETAIL řádků běžného výpisu pg_dump
        private static readonly Regex passwordRegex = new Regex(@"--password=\S+", RegexOptions.Compiled);
        /// <summary>
        /// Matches lines that begin with "pg_dump: error", "pg_dump: chyba" or "pg_dump: [", or
        /// that contain "FATAL:". Only matching stderr lines become warnings; all other lines are
        /// logged as details.
        /// </summary>
        private static readonly Regex pgErrorRegex = new Regex(@"^pg_dump: (error|chyba|\[)|FATAL:|^pg_dump: \[archiver", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private TraceSource trace;

        public PostgresDbBackupOperation(TraceSource trace, IPostgresDbBackupConfig oa, string dbName, BackupReporter reporter)
        {
            this.trace = trace;
            this.reporter = reporter;
            backupDir = Path.Combine(oa.TemporaryBackupRootDir, dbName);
            if (backupDir == null)
            {
                throw new ArgumentNullException("backupDir", "Adresář pro zálohu nemá nastavenu hodnotu.");
            }
            string cgmserverRootDir = oa.ResolveValvivexServerRootDir();
            if (cgmserverRootDir == null)
            {
                throw new ArgumentNullException("cgmserverRootDir", "Nenalezen kořenový adresář CGMSERVERu.");
            }
            pgPort = oa.ResolvePostgressPort();
            if (pgPort == null)
            {
                throw new ArgumentNullException("pgPort", "Nepodařilo se přečíst tcp port serveru postgres.");
            }
            directoryHelper = new DirectoryHelper(cgmserverRootDir);
            this.dbName = dbName;
        }

        /// <summary>
        /// Used as the display name in RecordDatabase; when empty, the database name is used
        /// instead.
        /// </summary>
        public string Description { get; set; }

        public void Execute(CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            // Captured on the calling thread because the output handlers run on threads started by
            // Process. Passing ctx explicitly keeps their log lines labelled with this operation.
            string ctx = BackupReporter.CurrentContext;
            // Incremented from the stderr handler through Interlocked, because output events
            // arrive on other threads.
            int tables = 0;

            // Disposed in reverse order: the process first, so that no Exited callback comes after
            // the event is disposed.
            using ManualResetEvent exitedEvent = new ManualResetEvent(false);
            using Process process = new Process();
            ProcessStartInfo startInfo = process.StartInfo;
            // The arguments ask for uncompressed directory output in UTF-8 with verbose logging.
            // --no-password stops pg_dump from prompting, and quotes in the database name are
            // escaped for the command line.
            startInfo.Arguments = String.Format("--format=directory --host=127.0.0.1 --port={0} --verbose --username=valvivex --no-password --compress=0 --encoding=utf8 --file=\"{1}\" \"{2}\"", pgPort, backupDir, dbName.Replace("\"", "\\\""));
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.FileName = directoryHelper.GetPostgresBinPath("pg_dump.exe");
            startInfo.WorkingDirectory = directoryHelper.GetTempDir();
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // Both redirected streams are decoded with Encoding.Default.
            startInfo.StandardErrorEncoding = Encoding.Default;
            startInfo.StandardOutputEncoding = Encoding.Default;

            reporter.Info("Spouštím pg_dump...", null);
            reporter.Detail(startInfo.FileName, null);
            reporter.Detail(startInfo.WorkingDirectory, null);
            reporter.Detail(passwordRegex.Replace(startInfo.Arguments, "--password=***"), null);

            process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data == null)
                {
                    return;
                }
                // Each verbose "dumping contents of table" line counts as one table. Three such
                // lines produce ", tabulek: 3" in the summary.
                if (e.Data.IndexOf("dumping contents of table", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Interlocked.Increment(ref tables);
                }
                if (pgErrorRegex.IsMatch(e.Data))
                {
                    reporter.Warning("pg_dump: " + e.Data, ctx);
                }
                else
                {
                    reporter.Detail("|ERR|" + e.Data, ctx);
                }
            };
            process.OutputDataReceived += (sender, e) =>
            {
                reporter.Detail("|OUT|" + e.Data, ctx);
            };
            // EnableRaisingEvents must be set for Exited to fire; both are set before Start so that a
            // quick exit is not missed. WaitAny then returns on either cancellation or process exit.
            process.EnableRaisingEvents = true;
            process.Exited += (sender, e) => exitedEvent.Set();
            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Blocks until either the caller cancels or the Exited event sets exitedEvent.
            WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle, exitedEvent });
            if (cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A failed kill is only traced. The throw below still ends Execute, so no size
                    // or result is recorded for a cancelled dump.
                    process.Kill();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
                cancellationToken.ThrowIfCancellationRequested();
            }
            // The parameterless WaitForExit also waits for the redirected asynchronous output to
            // finish, so every line is logged before the summary.
            process.WaitForExit();
            sw.Stop();

            long size = BackupReporter.GetDirectorySize(backupDir);
            int exitCode = process.ExitCode;
            // Only exit code 0 counts as success. The flag is passed to RecordDatabase instead of
            // causing an exception.
            bool ok = exitCode == 0;
            if (!ok)
            {
                reporter.Warning(String.Format("pg_dump skončil s kódem {0}", exitCode), null);
            }
            reporter.Info(String.Format("Hotovo: {0}, {1}{2}", BackupReporter.FormatSize(size), BackupReporter.FormatDuration(sw.Elapsed), tables > 0 ? String.Format(", tabulek: {0}", tables) : String.Empty), null);
            reporter.RecordDatabase(dbName, String.IsNullOrEmpty(Description) ? dbName : Description, size, sw.Elapsed, tables, ok);
        }

        /// <summary>
        /// Records the values resolved in the constructor so the planned dump can be shown in XML.
        /// </summary>
        public void WriteXml(XmlWriter w)
        {
            w.WriteAttributeString("type", GetType().Name);
            w.WriteElementString("backupDir", backupDir);
            w.WriteElementString("cgmserverRootDir", directoryHelper.GetCgmserverRootDir());
            w.WriteElementString("dbName", dbName);
            w.WriteElementString("pgPort", pgPort);
        }
    }
}
