using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using altetro;
using cgmserverlib;
using Npgsql;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Carries out a restore plan from the unpacked archive, each database
    /// restored by altetro's <see cref="PostgresDbRestore"/>.
    /// </summary>
    public class RestoreExecutor
    {
        private const string User = "cgm";

        private readonly IRestoreProgress progress;
        private readonly IValvivexServerConfig serverConfig;
        private readonly string targetDir;
        private readonly TraceSource trace;

        public RestoreExecutor( TraceSource trace, IValvivexServerConfig serverConfig, string targetDir, IRestoreProgress progress )
        {
            this.trace = trace;
            this.serverConfig = serverConfig;
            this.targetDir = targetDir;
            this.progress = progress;
        }

        /// <summary>
        /// ReplaceSameDbid restores into the target database, whose registry row
        /// stays; Create restores into a new database registered with the item's
        /// document; ReplaceConflicting first removes the obsolete database and its
        /// registry row, then goes on as Create.
        /// </summary>
        public void Execute( IList<RestorePlanItem> plan )
        {
            string rootDir = this.serverConfig.ResolveValvivexServerRootDir();
            string port = this.serverConfig.ResolvePostgressPort();
            int done = 0;

            this.progress.BeginPhase( "Obnova databází" );
            foreach ( RestorePlanItem item in plan )
            {
                string message = string.Format( "  - {0}: {1} -> {2}", item.Action, item.SourceDbName, item.TargetDbName );
                this.trace.TraceInformation( message );
                this.progress.Message( message );

                if ( item.Action == RestoreAction.ReplaceConflicting )
                {
                    using ( NpgsqlConnection connection = PostgresDatabaseCollection.Open( port, User, "postgres" ) )
                    {
                        PostgresDatabaseCollection.Unregister( connection, item.ObsoleteDbName );
                        PostgresDbRestore.Drop( connection, item.ObsoleteDbName );
                    }
                }

                PostgresDbRestore.Restore( this.trace, rootDir, port, User, item.TargetDbName, Path.Combine( this.targetDir, item.SourceDbName ) );

                if ( item.Action != RestoreAction.ReplaceSameDbid )
                {
                    using ( NpgsqlConnection connection = PostgresDatabaseCollection.Open( port, User, "postgres" ) )
                    {
                        PostgresDatabaseCollection.Register( connection, item.TargetDbName, item.Doc );
                    }
                }

                this.progress.Report( ++done * 100 / plan.Count );
            }
            this.progress.EndPhase();
        }
    }
}
