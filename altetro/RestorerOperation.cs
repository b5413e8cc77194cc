using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Npgsql;

namespace altetro
{
    /// <summary>
    /// Puts back what the backup put into the unpacked archive: each AIS database of the manifest
    /// replaces the cluster's database of that name, and its registry row is written from the
    /// manifest. With a dbid only that AIS database; without one first database postgres, then
    /// every AIS database, then the core and Clickbox folders. A clone moves each aisUrl on the
    /// archive's G2 server to the G2 server given.
    /// </summary>
    public class RestorerOperation : IOperation
    {
        private readonly IRestorerConfig config;
        private readonly IDatabaseCollection presentDatabases;
        private readonly TraceSource trace;

        public RestorerOperation(IRestorerConfig config, TraceSource trace, IDatabaseCollection presentDatabases)
        {
            this.config = config;
            this.trace = trace;
            this.presentDatabases = presentDatabases;
        }

        public void Commit()
        {
        }

        public void Execute(CancellationToken cancellationToken)
        {
            ManifestDocument manifest = new ManifestDocument(config.ArchivePath);
            string rootDir = config.ResolveValvivexServerRootDir();
            string port = config.ResolvePostgressPort();
            string[] dbNames = manifest.DbNames.Where(dbName => !config.DbId.HasValue || manifest.GetManifestForDbName(dbName).Dbid == config.DbId.Value).ToArray();
            if (config.DbId.HasValue && dbNames.Length == 0)
            {
                throw new ArgumentException(String.Format("Nenalezen požadovaný dbid:{0}", config.DbId.Value), "DbId");
            }

            if (!config.DbId.HasValue)
            {
                trace.TraceInformation("Obnova hlavní databáze: postgres");
                PostgresDbRestore.Restore(trace, rootDir, port, "valvivex", "postgres", Path.Combine(config.TemporaryBackupRootDir, "postgres"));
            }

            foreach (string dbName in dbNames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                trace.TraceInformation(String.Format("Obnova databáze {0} ({1})", dbName, presentDatabases.DbNames.Contains(dbName) ? "nahrazuje existující" : "nová"));
                PostgresDbRestore.Restore(trace, rootDir, port, "valvivex", dbName, Path.Combine(config.TemporaryBackupRootDir, dbName));
                XmlDocument doc = manifest.GetManifestForDbName(dbName).Doc;
                if (config.RestoreStrategy == RestoreStrategy.Clone)
                {
                    rebind(doc, manifest.ManifestServerUrl, config.G2ServerUrl);
                }
                using (NpgsqlConnection connection = PostgresDatabaseCollection.Open(port, "valvivex", "postgres"))
                {
                    PostgresDatabaseCollection.Register(connection, dbName, doc);
                }
            }

            if (!config.DbId.HasValue)
            {
                trace.TraceInformation("Obnova konfigurace jádra serveru a Clickboxu");
                ClickboxBackupOperation.CopyDirectory(Path.Combine(config.TemporaryBackupRootDir, "core"), Path.Combine(rootDir, @"data\core"));
                ClickboxBackupOperation.CopyDirectory(Path.Combine(config.TemporaryBackupRootDir, "clickbox"), Path.Combine(rootDir, ClickboxBackupOperation.ClickboxFolder));
            }
        }

        public void Init(CancellationToken cancellationToken)
        {
        }

        public void Rollback()
        {
        }

        public void WriteXml(XmlWriter w)
        {
            w.WriteAttributeString("type", GetType().Name);
            w.WriteElementString("ArchivePath", config.ArchivePath);
            w.WriteElementString("RestoreStrategy", config.RestoreStrategy.ToString());
            w.WriteElementString("DbId", config.DbId.ToString());
            w.WriteElementString("G2ServerUrl", config.G2ServerUrl);
        }

        /// <summary>
        /// An aisUrl that starts with the old G2 server URL gets the new one in its place.
        /// </summary>
        private static void rebind(XmlDocument doc, string oldServerUrl, string newServerUrl)
        {
            XmlNode aisUrl = doc.SelectSingleNode("/aisDb/aisUrl");
            if (aisUrl != null && !String.IsNullOrEmpty(oldServerUrl) && !String.IsNullOrEmpty(newServerUrl)
                && aisUrl.InnerText.StartsWith(oldServerUrl, StringComparison.OrdinalIgnoreCase))
            {
                aisUrl.InnerText = newServerUrl + aisUrl.InnerText.Substring(oldServerUrl.Length);
            }
        }
    }
}
