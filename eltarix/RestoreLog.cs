using System;
using System.Diagnostics;
using System.IO;
using altetro;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// The detailed restore log: a file under the server root's "log" folder
    /// that receives everything traced to the session's trace source.
    /// </summary>
    public static class RestoreLog
    {
        private static BackupTraceListener listener;

        /// <summary>
        /// Gets the path of the log file, null before the first <see cref="Attach"/>.
        /// </summary>
        public static string LogFileName { get; private set; }

        /// <summary>
        /// Adds the log file to the trace; the file is created at the first call
        /// and the trace gets it only once.
        /// </summary>
        public static void Attach( TraceSource trace, string rootDir )
        {
            if ( listener == null )
            {
                string directory = Path.Combine( rootDir, "log" );
                Directory.CreateDirectory( directory );
                LogFileName = Path.Combine( directory, string.Format( "eltarix-{0:yyyyMMdd-HHmmss}.log", DateTime.Now ) );
                StreamWriter writer = new StreamWriter( LogFileName, true );
                writer.AutoFlush = true;
                listener = new BackupTraceListener( writer, "eltarix.log", true, false );
            }

            if ( !trace.Listeners.Contains( listener ) )
            {
                trace.Listeners.Add( listener );
            }
        }

        public static void RemoveListener( TraceSource trace, TraceListener traceListener )
        {
            trace.Listeners.Remove( traceListener );
            traceListener.Flush();
        }
    }
}
