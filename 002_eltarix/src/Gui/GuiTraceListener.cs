using System;
using System.Diagnostics;
using System.Windows.Threading;

namespace eltarix.Gui
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Trace listener, který předává celé řádky trasování do průběžného
    /// log okna v GUI vlákně.
    /// </summary>
    public class GuiTraceListener : TraceListener
    {
        private readonly Action<string> append;
        private readonly Dispatcher dispatcher;
        private string pending;

        public GuiTraceListener( Action<string> append )
        {
            this.append = append;
            this.dispatcher = Dispatcher.CurrentDispatcher;
        }

        public override void Write( string message )
        {
            // Pieces from Write are held until WriteLine, so the GUI always receives whole lines.
            this.pending += message;
        }

        public override void WriteLine( string message )
        {
            string line = this.pending + message;
            this.pending = null;
            // Posting the line asynchronously lets tracing from worker threads avoid waiting for
            // the GUI; this field is not guarded against two threads writing at once.
            this.dispatcher.BeginInvoke( this.append, line );
        }
    }
}
