namespace altetro
{
    /// <summary>
    /// Settings for packing the temporary folder into the archive.
    /// </summary>
    public interface IArchiverConfig
    {
        string ArchivePath { get; }

        string TemporaryArchiveName { get; }

        string TemporaryBackupRootDir { get; }

        string Manifestpath { get; }

        bool? OverwriteArchive { get; }
    }
}
