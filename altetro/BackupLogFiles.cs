using System;
using System.Diagnostics;
using System.IO;

namespace altetro
{
    /// <summary>
    /// The run's log "*.altetro.log" beside the archive ("x.7z" gives "x.altetro.log"): a listener
    /// of the trace while the object lives, closed on Dispose.
    /// </summary>
    public class BackupLogFiles : IDisposable
    {
        private readonly BackupTraceListener listener;
        private readonly TraceSource trace;

        public BackupLogFiles(TraceSource trace, string archivePath, bool verbose)
        {
            this.trace = trace;
            StreamWriter writer = new StreamWriter(Path.ChangeExtension(archivePath, ".altetro.log"), false);
            writer.AutoFlush = true;
            listener = new BackupTraceListener(writer, "altetro.log", verbose, false);
            trace.Listeners.Add(listener);
        }

        public void Dispose()
        {
            trace.Listeners.Remove(listener);
            listener.Close();
        }
    }
}
