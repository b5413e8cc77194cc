/*
 * Opens the archive with SevenZipSharp, extracts only manifest.xml into memory and keeps it as
 * Doc. The root's attributes give the backup type, dbid and G2 server URL. Its aisSubscription
 * children list the archived AIS databases, so a restore can choose and register databases without
 * unpacking anything else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SevenZip;

namespace altetro
{
    /// <summary>
    /// The manifest read out of an archive (manifest.xml at its top), and the archived AIS
    /// databases that it lists.
    /// </summary>
    public class ManifestDocument : IDatabaseCollection
    {
        public const string ManifestFileName = "manifest.xml";

        public ManifestDocument(string archivePath)
        {
            Doc = new XmlDocument();
            using (SevenZipExtractor extractor = new SevenZipExtractor(archivePath))
            using (MemoryStream stream = new MemoryStream())
            {
                extractor.ExtractFile(ManifestFileName, stream);
                // Extraction leaves the stream at its end; rewinding lets Load read from the
                // start.
                stream.Position = 0;
                Doc.Load(stream);
            }
        }

        public XmlDocument Doc { get; private set; }

        public string ManifestBackupType
        {
            get { return attribute("backupType"); }
        }

        public Guid? ManifestDbId
        {
            get
            {
                Guid dbid;
                // A missing or unparseable dbid gives null.
                return Guid.TryParse(attribute("dbid"), out dbid) ? dbid : (Guid?)null;
            }
        }

        public string ManifestServerUrl
        {
            get { return attribute("g2ServerUrl"); }
        }

        public IEnumerable<string> DbNames
        {
            get { return subscriptions().Select(s => s.GetAttribute("dbName")).ToList(); }
        }

        public IDatabaseAisInfo GetManifestForDbName(string dbName)
        {
            XmlElement subscription = subscriptions().FirstOrDefault(s => s.GetAttribute("dbName") == dbName);
            if (subscription == null)
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            // The aisDb element is copied into a new document, so changes to the returned Doc,
            // such as a clone's rebinding, leave the manifest untouched.
            doc.AppendChild(doc.ImportNode(subscription["aisDb"], true));
            return new DatabaseAisInfo(dbName, doc);
        }

        private string attribute(string name)
        {
            string value = Doc.DocumentElement.GetAttribute(name);
            // GetAttribute returns an empty string for a missing attribute; that is turned into
            // null here.
            return value.Length == 0 ? null : value;
        }

        private IEnumerable<XmlElement> subscriptions()
        {
            // Takes only direct children of the root, in document order.
            return Doc.DocumentElement.SelectNodes("aisSubscription").Cast<XmlElement>();
        }
    }
}
