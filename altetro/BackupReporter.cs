/*
 * Formats and writes the report lines of one run through a TraceSource, so every listener attached
 * to it, such as a log file or a console, gets the same lines. Each line passes through write,
 * which prefixes a context tag: the one passed in, or else the one bound to the calling thread by
 * SetContext. The step counters use Interlocked and the database list is locked, so these can be
 * fed from several threads. Success prints that list and the time elapsed since the reporter was
 * created, while Failure prints the error instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace altetro
{
    /// <summary>
    /// Writes the human report of one run to its trace: numbered steps, information, detail
    /// (verbose), warnings and errors, the databases backed up and the closing line. Lines are
    /// tagged with a context, by default the one bound to the writing thread.
    /// </summary>
    public class BackupReporter
    {
        /// <summary>
        /// ThreadStatic gives each thread its own value. A thread that never called SetContext sees
        /// null, so its lines go out untagged.
        /// </summary>
        [ThreadStatic]
        private static string context;

        private readonly List<string> databases = new List<string>();
        private readonly string operationName;
        /// <summary>
        /// Started at construction, so Success reports the time since the reporter was created as
        /// the run's total.
        /// </summary>
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private readonly TraceSource trace;
        /// <summary>
        /// steps counts the steps already announced and totalSteps the count expected; both change
        /// only through Interlocked.
        /// </summary>
        private int steps;
        private int totalSteps;

        public BackupReporter(TraceSource trace, string operationName)
        {
            this.trace = trace;
            this.operationName = operationName;
        }

        public static string CurrentContext
        {
            get { return context; }
        }

        public static void SetContext(string newContext)
        {
            context = newContext;
        }

        /// <summary>
        /// Hours are written as a plain count, so a run longer than a day keeps adding hours: 3725
        /// s gives "1:02:05" and 125 s gives "02:05".
        /// </summary>
        public static string FormatDuration(TimeSpan duration)
        {
            return duration.TotalHours >= 1
                ? String.Format("{0}:{1:mm\\:ss}", (int)duration.TotalHours, duration)
                : duration.ToString("mm\\:ss");
        }

        /// <summary>
        /// 1536 gives "1.5 KB": the largest unit that keeps the number at least 1.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            // Divides by 1024 until the value is under 1024 or the unit is TB: 500 gives "500 B"
            // and 2^50 gives "1024.0 TB". The invariant culture keeps a point as the decimal
            // separator.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, unit == 0 ? "{0} {1}" : "{0:0.0} {1}", size, units[unit]);
        }

        public static long GetDirectorySize(string directory)
        {
            long size = 0;
            // A missing folder gives 0 rather than an exception; otherwise the files of all
            // subfolders are summed.
            if (Directory.Exists(directory))
            {
                foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                {
                    size += new FileInfo(file).Length;
                }
            }
            return size;
        }

        public void AddSteps(int count)
        {
            Interlocked.Add(ref totalSteps, count);
        }

        public void Banner(string archivePath)
        {
            Info(String.Format("=== {0} === {1:yyyy-MM-dd HH:mm:ss}", operationName, DateTime.Now));
            Info(String.Format("Archiv: {0}", archivePath));
        }

        public void Detail(string message, string context)
        {
            write(TraceEventType.Verbose, message, context);
        }

        public void Error(string message)
        {
            write(TraceEventType.Error, "CHYBA: " + message, null);
        }

        /// <summary>
        /// Reports the error and the failure line, and marks the exception as reported so the
        /// program does not print it again.
        /// </summary>
        public void Failure(Exception e)
        {
            Error(e.Message);
            // Written as Verbose, so the stack trace reaches only listeners with Verbose set.
            Detail(e.ToString(), null);
            write(TraceEventType.Error, String.Format("!!! HOTOVO {0} NEUSPESNA !!!", operationName), null);
            e.Data["altetro.reported"] = true;
        }

        public void Info(string message, string context = null)
        {
            write(TraceEventType.Information, message, context);
        }

        public void RecordDatabase(string dbName, string description, long size, TimeSpan elapsed, int tables, bool ok)
        {
            lock (databases)
            {
                // The lines are stored here, not written, so that Success can list them together.
                // The lock guards the list against concurrent adds.
                databases.Add(String.Format("  {0} {1}: {2}, {3}, tabulek: {4}", ok ? "OK   " : "CHYBA", description, FormatSize(size), FormatDuration(elapsed), tables));
            }
        }

        public void Step(string title)
        {
            // Increment returns the new count, so the first step is shown as [1/N]; N is whatever
            // total AddSteps has reached by then.
            write(TraceEventType.Information, String.Format("[{0}/{1}] {2}", Interlocked.Increment(ref steps), totalSteps, title), null);
        }

        /// <summary>
        /// Lists the databases recorded, then ends with the success line.
        /// </summary>
        public void Success(string archivePath, bool isBackup)
        {
            lock (databases)
            {
                // A run with no recorded databases prints no header.
                if (databases.Count > 0)
                {
                    Info(String.Format("Databáze ({0}):", databases.Count));
                    foreach (string line in databases)
                    {
                        Info(line);
                    }
                }
            }
            if (isBackup)
            {
                // A missing archive shows "?" as its size instead of failing.
                Info(String.Format("Archiv: {0} ({1})", archivePath, File.Exists(archivePath) ? FormatSize(new FileInfo(archivePath).Length) : "?"));
            }
            Info(String.Format("Celkový čas: {0}", FormatDuration(stopwatch.Elapsed)));
            write(TraceEventType.Information, String.Format("*** HOTOVO {0} USPESNA ***", operationName), null);
        }

        public void Warning(string message, string context = null)
        {
            write(TraceEventType.Warning, "VAROVÁNÍ: " + message, context);
        }

        private void write(TraceEventType eventType, string message, string messageContext)
        {
            // A context passed with the message wins over the thread's. With neither, the message
            // goes out untagged; otherwise it is written as "[tag] message".
            string tag = messageContext ?? context;
            trace.TraceEvent(eventType, 0, tag == null ? message : String.Format("[{0}] {1}", tag, message));
        }
    }
}
