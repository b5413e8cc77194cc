/*
 * Copies the Clickbox folder under the server root into "clickbox" under the temporary backup root
 * and reports how many bytes were copied. Both paths are fixed in the constructor and also written
 * out by WriteXml. The restore runs the static CopyDirectory the other way, from the unpacked
 * archive back into the server.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace altetro
{
    /// <summary>
    /// Copies the server's Clickbox configuration folder, with its subfolders, into "clickbox"
    /// under the temporary backup root.
    /// </summary>
    public class ClickboxBackupOperation : ISubOperation
    {
        public const string ClickboxFolder = "Clickbox";

        private readonly string sourceDirectory;
        private readonly string targetDirectory;
        private readonly BackupReporter reporter;

        public ClickboxBackupOperation(OperationConfigWithDirectory oa, BackupReporter reporter)
        {
            this.reporter = reporter;
            sourceDirectory = Path.Combine(oa.ResolveValvivexServerRootDir(), ClickboxFolder);
            targetDirectory = Path.Combine(oa.TemporaryBackupRootDir, "clickbox");
        }

        public void Execute(CancellationToken cancellationToken)
        {
            long totalBytes = CopyDirectory(sourceDirectory, targetDirectory);
            reporter.Info(String.Format("Zkopírována složka Clickboxu ({0})", BackupReporter.FormatSize(totalBytes)), null);
        }

        /// <summary>
        /// Copies the folder with its subfolders, replacing files of the same name; returns the
        /// bytes copied.
        /// </summary>
        public static long CopyDirectory(string source, string target)
        {
            long totalBytes = 0;
            // Created first, so an empty source still yields an empty target folder. Files already
            // in the target that the source lacks are left in place.
            Directory.CreateDirectory(target);
            // A missing source folder makes Directory.GetFiles throw DirectoryNotFoundException.
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                // The size is read from the source file, and subfolders add their own totals
                // through recursion.
                totalBytes += new FileInfo(file).Length;
            }
            foreach (string directory in Directory.GetDirectories(source))
            {
                totalBytes += CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
            return totalBytes;
        }

        public void WriteXml(XmlWriter w)
        {
            w.WriteAttributeString("type", GetType().Name);
            w.WriteElementString("sourceDirectory", sourceDirectory);
            w.WriteElementString("targetDirectory", targetDirectory);
        }
    }
}
