// Plain stand-in for the server's Windows services manager (valvivex.servermanager.nt): there are no
// such services on this machine, so stopping and starting only traces what it would do.
using System.Diagnostics;
using System.Threading;

namespace valvivex.servermanager.nt
{
    public class NtServicesManipulator
    {
        private readonly TraceSource trace;
        private readonly CancellationToken cancellationToken;

        public NtServicesManipulator(TraceSource trace, CancellationToken cancellationToken)
        {
            this.trace = trace;
            this.cancellationToken = cancellationToken;
        }

        public void StopServices()
        {
            cancellationToken.ThrowIfCancellationRequested();
            trace.TraceEvent(TraceEventType.Verbose, 0, "NtServicesManipulator|StopServices|stand-in: no services");
        }

        public void StartServices()
        {
            trace.TraceEvent(TraceEventType.Verbose, 0, "NtServicesManipulator|StartServices|stand-in: no services");
        }
    }
}
