/*
 * Declares backup settings: two string-returning resolver methods and a read-only temporary backup
 * root directory.
 */
using System.ServiceProcess;

namespace altetro
{
    public interface IPostgresDbBackupConfig
    {
        string ResolveValvivexServerRootDir();
        string ResolvePostgressPort();
        string TemporaryBackupRootDir { get;}
    }
}
