using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using SevenZip;

namespace altetro
{
    /// <summary>
    /// Unpacks the archive into a temporary folder named after it, for the restorer that follows.
    /// Commit and Rollback remove the folder; Commit also deletes the archive when the
    /// configuration asks for it.
    /// </summary>
    public class TempRestoreDirectoryFiller : IOperation
    {
        private readonly BackupTempDir backupTempDir;
        private readonly OperationConfig config;
        private readonly OperationConfigWithDirectory oa;
        private readonly TraceSource trace;

        public TempRestoreDirectoryFiller(OperationConfig config, TraceSource trace)
        {
            this.config = config;
            this.trace = trace;
            backupTempDir = new BackupTempDir(config, Path.GetFileNameWithoutExtension(config.ArchivePath));
            oa = new OperationConfigWithDirectory(config, backupTempDir);
        }

        public IRestorerConfig Config
        {
            get { return oa; }
        }

        public void Commit()
        {
            backupTempDir.Dispose();
            if (config.DeleteSourceArchive)
            {
                File.Delete(config.ArchivePath);
            }
        }

        public void Execute(CancellationToken cancellationToken)
        {
            trace.TraceInformation(string.Format("Rozbaluji archiv {0} do {1}", config.ArchivePath, backupTempDir.TargetBackupRootDir));
            using (SevenZipExtractor extractor = new SevenZipExtractor(config.ArchivePath))
            {
                extractor.Extracting += (s, e) => e.Cancel = cancellationToken.IsCancellationRequested;
                extractor.ExtractArchive(backupTempDir.TargetBackupRootDir);
            }
        }

        public void Init(CancellationToken cancellationToken)
        {
            if (!File.Exists(config.ArchivePath))
            {
                throw new FileNotFoundException(string.Format("Archiv \"{0}\" neexistuje.", config.ArchivePath), config.ArchivePath);
            }
        }

        public void Rollback()
        {
            backupTempDir.Dispose();
        }

        public void WriteXml(XmlWriter w)
        {
            w.WriteAttributeString("type", GetType().Name);
            w.WriteElementString("TargetBackupRootDir", backupTempDir.TargetBackupRootDir);
            w.WriteStartElement("oa");
            SerializationToolbox.IArchiverConfigWriteXml(w, oa);
            w.WriteEndElement();
        }
    }
}
