// Stand-in for the server installation's configuration library (cgmserverlib): the install root and
// the PostgreSQL port come from the settings VALVIVEX_SERVER_ROOT and VALVIVEX_PG_PORT (environment),
// which `stubs/server.sh start` prints for the stand-in server.
using System;

namespace cgmserverlib
{
    public interface IValvivexServerConfig
    {
        string ResolveValvivexServerRootDir();

        string ResolvePostgressPort();
    }

    public class ValvivexServerConfig : IValvivexServerConfig
    {
        public string ResolveValvivexServerRootDir()
        {
            return Environment.GetEnvironmentVariable("VALVIVEX_SERVER_ROOT");
        }

        public string ResolvePostgressPort()
        {
            return Environment.GetEnvironmentVariable("VALVIVEX_PG_PORT");
        }
    }
}
