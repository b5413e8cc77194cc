using System;
using System.IO;

namespace altetro
{
    /// <summary>
    /// The temporary folder of a run, beside the archive and named by the caller; created empty
    /// at once, removed with everything in it on Dispose.
    /// </summary>
    public class BackupTempDir : IDisposable
    {
        public BackupTempDir(IBackupTempDirConfig config, string name)
        {
            TargetBackupRootDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(config.ArchivePath)), name);
            Dispose();
            Directory.CreateDirectory(TargetBackupRootDir);
        }

        public string TargetBackupRootDir { get; private set; }

        public void Dispose()
        {
            if (Directory.Exists(TargetBackupRootDir))
            {
                Directory.Delete(TargetBackupRootDir, true);
            }
        }
    }
}
