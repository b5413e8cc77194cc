/*
 * Builds a backup manifest by adding one subscription per database in the collection. Execute
 * writes the manifest as indented XML to Manifestpath. WriteXml embeds the manifest document built
 * so far, together with the configuration.
 */
using System.Linq;
using System.Xml;
using System.Threading;

namespace altetro
{
    public class ManifestCreatorOperation : ISubOperation
    {
        private IDatabaseCollection databaseInfos;
        private ManifestCreator manifestCreator;
        private IManifestCreatorConfig oa;
        private readonly BackupReporter reporter;

        public ManifestCreatorOperation(IManifestCreatorConfig oa, IDatabaseCollection databaseInfos, BackupReporter reporter)
        {
            this.oa = oa;
            this.databaseInfos = databaseInfos;
            this.reporter = reporter;
            // The creator is built from the configuration once. Execute adds to its Doc, which
            // WriteXml also reads.
            manifestCreator = new ManifestCreator(oa);
        }

        public string ManifestPath
        {
            get
            {
                return oa.Manifestpath;
            }
        }

        public void Execute(CancellationToken cancellationToken)
        {
            // For each database name, its manifest info is looked up and its Dbid and document are
            // added to the manifest.
            foreach (var info in databaseInfos.DbNames.Select(dbName => databaseInfos.GetManifestForDbName(dbName)))
            {
                manifestCreator.AddAisSubscription(info.Dbid, info.Doc);
            }
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.CloseOutput = true;
            // The writer is disposed by the using block, so the file is closed before the
            // completion message is logged.
            using (var xmlw = XmlWriter.Create(oa.Manifestpath, settings))
            {
                manifestCreator.Doc.Save(xmlw);
            }
            reporter.Info("Manifest vytvořen", null);
        }

        public void WriteXml(XmlWriter w)
        {
            w.WriteAttributeString("type", GetType().Name);
            w.WriteStartElement("Doc");
            // Copies the manifest root element and its whole subtree under "Doc".
            w.WriteNode(manifestCreator.Doc.DocumentElement.CreateNavigator(), false);
            w.WriteEndElement();
            w.WriteStartElement("oa");
            SerializationToolbox.IManifestCreatorConfigWriteXml(w, oa);
            w.WriteEndElement();
        }
    }
}
