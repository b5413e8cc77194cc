/*
 * Formats the lines of a TraceSource for one text writer. The message overload drops detail events
 * unless Verbose is set and, on a console, colours the severe ones. The format overload formats
 * first and then hands over to the message overload, so the same filtering applies.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace altetro
{
    /// <summary>
    /// Writes one line per trace message; detail (verbose) events only when Verbose is set. A
    /// console listener shows warnings in yellow and errors in red.
    /// </summary>
    public class BackupTraceListener : TextWriterTraceListener
    {
        private readonly bool console;

        public BackupTraceListener(TextWriter writer, string name, bool verbose, bool console)
            : base(writer, name)
        {
            Verbose = verbose;
            this.console = console;
        }

        public bool Verbose { get; set; }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if (eventType == TraceEventType.Verbose && !Verbose)
            {
                return;
            }
            // Critical, Error and Warning are the enum values up to Warning. Warning is shown in
            // yellow and the others in red, and the colour is reset after the line.
            if (console && eventType <= TraceEventType.Warning)
            {
                Console.ForegroundColor = eventType == TraceEventType.Warning ? ConsoleColor.Yellow : ConsoleColor.Red;
                WriteLine(message);
                Console.ResetColor();
            }
            else
            {
                WriteLine(message);
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // With null args the format is taken as the message unchanged, so any braces in it are
            // not parsed.
            TraceEvent(eventCache, source, eventType, id, args == null ? format : String.Format(format, args));
        }
    }
}
