// Plain stand-in for the server installation's PostgreSQL major upgrade and schema update tool: the
// stand-in server needs neither, so each call only traces what the real tool would do.
using System.Diagnostics;
using System.Threading;

namespace PostgresSchemaUpgrade.Services
{
    public class PostgresUpgradeTool
    {
        private readonly TraceSource trace;

        public PostgresUpgradeTool(TraceSource trace)
        {
            this.trace = trace;
        }

        public void UpgradeCluster(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            trace.TraceInformation("PostgresUpgradeTool|UpgradeCluster|stand-in: nothing to upgrade");
        }

        public void UpdateSchemas()
        {
            trace.TraceInformation("PostgresUpgradeTool|UpdateSchemas|stand-in: schemas left as restored");
        }
    }
}
