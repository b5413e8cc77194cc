using System;
using System.Xml;

namespace altetro
{
    /// <summary>
    /// Builds the manifest: the root element records when, where and what was backed up, and one
    /// aisSubscription element per AIS database holds its name and its &lt;aisDb&gt; document.
    /// </summary>
    public class ManifestCreator
    {
        public ManifestCreator(IManifestCreatorConfig config)
        {
            Doc = new XmlDocument();
            XmlElement root = Doc.CreateElement("manifest");
            root.SetAttribute("createDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            root.SetAttribute("computerName", Environment.MachineName);
            root.SetAttribute("backupType", config.BackupType.ToString());
            if (config.DbId.HasValue)
            {
                root.SetAttribute("dbid", config.DbId.Value.ToString());
            }
            if (!string.IsNullOrWhiteSpace(config.G2ServerUrl))
            {
                root.SetAttribute("g2ServerUrl", config.G2ServerUrl);
            }
            Doc.AppendChild(root);
        }

        public XmlDocument Doc { get; private set; }

        /// <summary>
        /// An AIS database is named "ais" and its dbid in 32 hex digits, so the name follows from
        /// the dbid.
        /// </summary>
        public void AddAisSubscription(Guid dbid, XmlDocument doc)
        {
            XmlElement subscription = Doc.CreateElement("aisSubscription");
            subscription.SetAttribute("dbName", "ais" + dbid.ToString("N"));
            subscription.AppendChild(Doc.ImportNode(doc.DocumentElement, true));
            Doc.DocumentElement.AppendChild(subscription);
        }
    }
}
