// Stand-in for the server installation's directory helper (PostgresSchemaUpgrade.Services): the
// server's PostgreSQL programs lie under <root>/pgsql/bin, as the stand-in server lays them out.
using System.IO;

namespace PostgresSchemaUpgrade.Services
{
    public class DirectoryHelper
    {
        private readonly string rootDir;

        public DirectoryHelper(string rootDir)
        {
            this.rootDir = rootDir;
        }

        public string GetCgmserverRootDir()
        {
            return rootDir;
        }

        public string GetPostgresBinPath(string exeName)
        {
            return Path.Combine(rootDir, "pgsql", "bin", exeName);
        }

        public string GetTempDir()
        {
            return Path.GetTempPath();
        }
    }
}
