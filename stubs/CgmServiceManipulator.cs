// Plain stand-in for the server's Windows services (cgm.servercore): there are no such services on
// this machine, so none is stopped and none is started again.
using System.Collections.Generic;
using System.Diagnostics;

namespace cgm.servercore
{
    public class CgmServiceManipulator
    {
        private readonly TraceSource trace;
        private readonly List<string> stoppedServices = new List<string>();

        public CgmServiceManipulator(TraceSource trace)
        {
            this.trace = trace;
        }

        public IEnumerable<string> StoppedServices
        {
            get { return stoppedServices; }
        }

        public void StopServices()
        {
            trace.TraceInformation("CgmServiceManipulator|StopServices|stand-in: no services");
        }

        public void StartStoppedServices()
        {
            trace.TraceInformation("CgmServiceManipulator|StartStoppedServices|stand-in: no services");
            stoppedServices.Clear();
        }
    }
}
