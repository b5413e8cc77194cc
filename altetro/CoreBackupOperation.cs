/*
 * Copies every file in the server's data\core directory into a "core" folder under the temporary
 * backup root. The constructor takes a snapshot of the source file list, creates the target folder
 * and deletes any destination files with the same names. Execute then copies the files and logs
 * their count and total size.
 */
using System;
using System.IO;
using cgmserverlib;
using System.Xml;
using System.Threading;

namespace altetro
{
    public class CoreBackupOperation : ISubOperation
    {
        private string[] sourceFiles;
        private string targetDirectory;
        private readonly BackupReporter reporter;

        public CoreBackupOperation(ICoreBackupConfig oa, BackupReporter reporter)
        {
            this.reporter = reporter;
            var sourceDirectory = Path.Combine(oa.ResolveValvivexServerRootDir(), @"data\core");
            // The file list is fixed here and covers only the top level of data\core. Files added
            // later, or files in subfolders, are not copied.
            sourceFiles = System.IO.Directory.GetFiles(sourceDirectory);
            targetDirectory = Path.Combine(oa.TemporaryBackupRootDir, "core");
            Directory.CreateDirectory(targetDirectory);
            foreach (var file in sourceFiles)
            {
                var destinationFileName = Path.Combine(targetDirectory, Path.GetFileName(file));
                // Clearing clashing files here is needed because Execute calls File.Copy without
                // overwrite, which throws when the destination exists.
                if (File.Exists(destinationFileName))
                {
                    File.Delete(destinationFileName);
                }
            }
        }

        public void Execute(CancellationToken cancellationToken)
        {
            long totalBytes = 0;
            foreach (var file in sourceFiles)
            {
                File.Copy(file, Path.Combine(targetDirectory, Path.GetFileName(file)));
                // The total is summed from the source file sizes and is only used in the log line.
                totalBytes += new FileInfo(file).Length;
            }
            reporter.Info(String.Format("Zkopírováno souborů: {0} ({1})", sourceFiles.Length, BackupReporter.FormatSize(totalBytes)), null);
        }

        /// <summary>
        /// Records the planned source files and the target folder.
        /// </summary>
        public void WriteXml(XmlWriter w)
        {
            w.WriteAttributeString("type", GetType().Name);
            w.WriteStartElement("sourceFiles");
            foreach (var file in sourceFiles)
            {
                w.WriteElementString("sourceFile", file);
            }
            w.WriteEndElement();
            w.WriteElementString("targetDirectory", targetDirectory);
        }
    }
}
