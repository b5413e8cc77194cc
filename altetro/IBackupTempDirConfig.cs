namespace altetro
{
    /// <summary>
    /// Settings for the temporary folder, which lies beside the archive.
    /// </summary>
    public interface IBackupTempDirConfig
    {
        string ArchivePath { get; }
    }
}
