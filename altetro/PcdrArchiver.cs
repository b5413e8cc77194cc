/*
 * Runs a server-side backup routine through a CacheConnector as one IOperation step, writing to
 * the directory given at construction. Init must run before Execute because Init creates the
 * connector. Commit and Rollback do nothing.
 */
using System;
using valvivex.servermanager.g2server;

using System.Xml;
using System.Threading;

namespace altetro
{
    public class PcdrArchiver : IOperation
    {
        CacheConnector cacheConnector;
        String directory;

        public PcdrArchiver(string url, string directory)
        {
            this.directory = directory;
        }

        public void Commit()
        {
        }

        public void Execute(CancellationToken cancellationToken)
        {
            object dir = this.directory;
            object parr = "DATA,PRACOVNI,KATALOGY,PICTURE,PICARCH";
            object empty = null;
            
            // The routine name and the comma-separated list are passed as they stand; all the
            // remaining by-ref slots share one null object.
            cacheConnector.Do("BACKUP^Srv", ref dir ,ref parr, ref empty, ref empty, ref empty, ref empty, ref empty, 
                                            ref empty, ref empty, ref empty, ref empty, ref empty, ref empty, ref empty, ref empty, ref empty);
        }

        public void Init(CancellationToken cancellationToken)
        {
            this.cacheConnector = new CacheConnector(CacheConnector.MConnectorType.Http);
        }

        public void Rollback()
        {
        }

        public void WriteXml(XmlWriter w)
        {
            w.WriteAttributeString("type", this.GetType().Name);
        }
    }
}
