using System.Diagnostics;
using System.Threading;
using altetro;
using cgmserverlib;
using Npgsql;
using PostgresSchemaUpgrade.Services;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// The cluster's upkeep around a restore: the major upgrade of a server
    /// older than PostgreSQL 10 and the schema update of restored databases,
    /// both done by the server installation's own tool.
    /// </summary>
    public class PostgresMaintenance
    {
        private readonly IValvivexServerConfig serverConfig;
        private readonly PostgresUpgradeTool tool;

        public PostgresMaintenance( TraceSource trace, IValvivexServerConfig serverConfig )
        {
            this.serverConfig = serverConfig;
            this.tool = new PostgresUpgradeTool( trace );
        }

        public IRestoreProgress Progress { get; set; }

        /// <summary>
        /// True when the running server is older than PostgreSQL 10.
        /// </summary>
        public bool IsUpgradeNeeded()
        {
            using ( NpgsqlConnection connection = PostgresDatabaseCollection.Open( this.serverConfig.ResolvePostgressPort(), "cgm", "postgres" ) )
            {
                return connection.PostgreSqlVersion.Major < 10;
            }
        }

        public void UpdateSchema()
        {
            this.Progress.Message( "  - aktualizace schémat" );
            this.tool.UpdateSchemas();
        }

        public void UpgradeIfNeeded( CancellationToken cancellationToken )
        {
            if ( this.IsUpgradeNeeded() )
            {
                this.Progress.Message( "  - upgrade clusteru PostgreSQL" );
                this.tool.UpgradeCluster( cancellationToken );
            }
        }
    }
}
