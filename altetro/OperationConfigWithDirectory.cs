/*
 * Joins the run's OperationConfig and its BackupTempDir into one object behind the interfaces that
 * the backup and restore steps take. Most members pass straight through to the configuration. The
 * temporary root comes from the BackupTempDir, the manifest path is derived from that root, and
 * the restore strategy is derived from the run's function.
 */
using System;
using System.IO;

namespace altetro
{
    /// <summary>
    /// The run's configuration together with its temporary folder, as every sub-operation, the
    /// archiver and the restorer read it.
    /// </summary>
    public class OperationConfigWithDirectory : IManifestCreatorConfig, ICoreBackupConfig, IArchiverConfig, IRestorerConfig
    {
        private readonly OperationConfig config;
        private readonly BackupTempDir backupTempDir;

        public OperationConfigWithDirectory(OperationConfig config, BackupTempDir backupTempDir)
        {
            this.config = config;
            this.backupTempDir = backupTempDir;
        }

        public string ArchivePath
        {
            get { return config.ArchivePath; }
        }

        public BackupType BackupType
        {
            get { return config.BackupType; }
        }

        public Guid? DbId
        {
            get { return config.DbId; }
        }

        public string G2ServerUrl
        {
            get { return config.G2ServerUrl; }
        }

        public string Manifestpath
        {
            // The manifest lies at the top of the temporary root, under the file name that
            // ManifestDocument extracts: a root "C:\b\tmp" gives "C:\b\tmp\manifest.xml".
            get { return Path.Combine(TemporaryBackupRootDir, ManifestDocument.ManifestFileName); }
        }

        public bool? OverwriteArchive
        {
            get { return config.OverwriteArchive; }
        }

        public RestoreStrategy RestoreStrategy
        {
            // Only the Clone function gives Clone; every other function gives Recover.
            get { return config.Function == OperationConfig.BasicFunctionType.Clone ? RestoreStrategy.Clone : RestoreStrategy.Recover; }
        }

        public string TemporaryArchiveName
        {
            get { return config.TemporaryArchiveName; }
        }

        public string TemporaryBackupRootDir
        {
            get { return backupTempDir.TargetBackupRootDir; }
        }

        public string ResolvePostgressPort()
        {
            return config.ResolvePostgressPort();
        }

        public string ResolveValvivexServerRootDir()
        {
            return config.ResolveValvivexServerRootDir();
        }
    }
}
