using System;
using System.Diagnostics;
using System.Threading;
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
        private readonly ThreadLocal<string> pending = new ThreadLocal<string>();

        public GuiTraceListener( Action<string> append )
        {
            this.append = append;
            this.dispatcher = Dispatcher.CurrentDispatcher;
        }

        public override void Write( string message )
        {
            // Pieces from Write are held, per thread, until that thread's WriteLine, so the GUI always
            // receives whole lines.
            this.pending.Value += message;
        }

        public override void WriteLine( string message )
        {
            string line = this.pending.Value + message;
            this.pending.Value = null;
            // Posting the line asynchronously lets tracing from worker threads avoid waiting for
            // the GUI.
            this.dispatcher.BeginInvoke( this.append, line );
        }
    }
}
