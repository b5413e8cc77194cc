// Plain stand-in for the connector to the Cache server (valvivex.servermanager.g2server): there is no
// Cache server here. A BACKUP^Srv call makes the target folder and one empty file per requested data
// set, which is what the server leaves there; other routines are only traced.
using System;
using System.Diagnostics;
using System.IO;

namespace valvivex.servermanager.g2server
{
    public class CacheConnector
    {
        public enum MConnectorType
        {
            Http
        }

        private readonly MConnectorType connectorType;

        public CacheConnector(MConnectorType connectorType)
        {
            this.connectorType = connectorType;
        }

        public object Do(string routine, ref object p1, ref object p2, ref object p3, ref object p4, ref object p5, ref object p6, ref object p7, ref object p8,
                         ref object p9, ref object p10, ref object p11, ref object p12, ref object p13, ref object p14, ref object p15, ref object p16)
        {
            Trace.WriteLine(string.Format("CacheConnector|{0}|{1}|stand-in", connectorType, routine));
            if (routine == "BACKUP^Srv")
            {
                string directory = (string)p1;
                Directory.CreateDirectory(directory);
                foreach (string dataSet in ((string)p2).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    File.WriteAllBytes(Path.Combine(directory, dataSet + ".cbk"), Array.Empty<byte>());
                }
            }
            return null;
        }
    }
}
