using System.Collections.Generic;
using System.Linq;
using altetro;
using cgmserverlib;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Reads the AIS databases of the cluster.
    /// </summary>
    public interface IDatabaseClusterManager
    {
        IEnumerable<IDatabaseAisInfo> GetDatabaseAisInfos( IValvivexServerConfig serverConfig );
    }

    //--------------------------------------------------------------------
    /// <summary>
    /// The AIS databases of the cluster as altetro's <see cref="PostgresDatabaseCollection"/> reads them.
    /// </summary>
    public class AisSubscribers : IDatabaseClusterManager
    {
        public IEnumerable<IDatabaseAisInfo> GetDatabaseAisInfos( IValvivexServerConfig serverConfig )
        {
            PostgresDatabaseCollection databases = new PostgresDatabaseCollection( serverConfig );
            return databases.DbNames.Select( databases.GetManifestForDbName ).ToList();
        }
    }
}
