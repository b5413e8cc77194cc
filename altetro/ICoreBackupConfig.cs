namespace altetro
{
    /// <summary>
    /// Settings for copying the server's core and Clickbox folders.
    /// </summary>
    public interface ICoreBackupConfig
    {
        string ResolveValvivexServerRootDir();

        string TemporaryBackupRootDir { get; }
    }
}
