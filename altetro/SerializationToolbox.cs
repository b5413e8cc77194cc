using System.Xml;

namespace altetro
{
    /// <summary>
    /// Writes the configurations and database infos into an operation plan's XML.
    /// </summary>
    public static class SerializationToolbox
    {
        public static void IManifestCreatorConfigWriteXml(XmlWriter w, IManifestCreatorConfig config)
        {
            w.WriteElementString("BackupType", config.BackupType.ToString());
            w.WriteElementString("DbId", config.DbId.ToString());
            w.WriteElementString("G2ServerUrl", config.G2ServerUrl);
            w.WriteElementString("Manifestpath", config.Manifestpath);
        }

        public static void IArchiverConfigWriteXml(XmlWriter w, IArchiverConfig config)
        {
            w.WriteElementString("ArchivePath", config.ArchivePath);
            w.WriteElementString("TemporaryArchiveName", config.TemporaryArchiveName);
            w.WriteElementString("TemporaryBackupRootDir", config.TemporaryBackupRootDir);
            w.WriteElementString("Manifestpath", config.Manifestpath);
            w.WriteElementString("OverwriteArchive", config.OverwriteArchive.ToString());
        }

        public static void IDatabaseAisInfoWriteXml(XmlWriter w, IDatabaseAisInfo info)
        {
            w.WriteElementString("DbName", info.DbName);
            w.WriteStartElement("Doc");
            w.WriteNode(info.Doc.DocumentElement.CreateNavigator(), false);
            w.WriteEndElement();
        }
    }
}
