using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using cgm.servercore;
using altetro;
using cgmserverlib;
using Npgsql;

namespace eltarix
{
	//--------------------------------------------------------------------
	/// <summary>
	/// A CGMSERVER database cluster restore service. The interface is
	/// designed so that both command line and GUI frontends could be
	/// built on top of it.
	/// 
	/// All restore steps are traced via the provided <see cref="TraceSource"/>.
	/// </summary>
	public class RestoreService
	{
		private readonly ValvivexServerConfig serverConfig = new ValvivexServerConfig();
        private readonly TraceSource trace;
        private RestoreSession session;
        private IDatabaseCollection target;

        //--------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="RestoreService"/> class.
        /// </summary>
        /// <param name="trace">The trace source, to which all messages are traced.</param>
        public RestoreService(TraceSource trace)
        {
            this.trace = trace;
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the current restoration session.
        /// </summary>
        /// <value>
        /// The current restoration session, <c>null</c> if none is active.
        /// </value>
        public RestoreSession Session
        {
            get { return this.session; }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Builds the restore plan from the current restore request.
        /// </summary>
        /// <param name="request">The user's request.</param>
        /// <returns>
        /// A successful planning result, PlanResult.Unresolved result of
        /// planning with unresolved conflicts, or PlanResult.Aborted in case the
        /// user decided to interrupt the planning.
        /// </returns>
        /// <remarks>
        /// With an empty request, the plan consists of steps that could be performed
        /// automatically. Conflicts must first be resolved by setting the conflict
        /// resolution methods in the
        /// <see cref="RestoreRequest.ConflictResolutions"/> dictionary.
        /// </remarks>
        public PlanResult BuildPlan(RestoreRequest request)
        {
            // The session check comes before the argument check, so without an open archive an
            // InvalidOperationException is thrown even for a null request.
            this.ensureSession();

            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            PrearrangedRestoreUserInteraction userInteraction = new PrearrangedRestoreUserInteraction(
                request.SelectedDbid,
                request.ConflictResolutions);

            // Each call builds a fresh planner and interaction object, so conflicts left over from
            // an earlier call never carry into this one.
            RestorePlanner planner = new RestorePlanner( this.trace, this.session.Manifest, this.target, userInteraction );

            IList<RestorePlanItem> plan = planner.CreatePlan( request.SelectedDbid );

            // Unresolved conflicts take priority over a null plan: when conflicts were collected
            // the user is sent to resolve them, not shown an abort.
            if (userInteraction.UnresolvedConflicts.Count > 0)
            {
                return PlanResult.Unresolved(userInteraction.UnresolvedConflicts);
            }
            else if (plan == null)
            {
                return PlanResult.Aborted();
            }
            else
            {
                return PlanResult.Planned(plan);
            }
        }


        //--------------------------------------------------------------------
        /// <summary>
        /// Executes the specified plan.
        /// </summary>
        /// <param name="plan">An obligatory plan.</param>
        /// <param name="progress">The progress reporter; null for none.</param>
        public void Execute( IList<RestorePlanItem> plan, IRestoreProgress progress )
        {
            ensureSession();

            if ( plan == null || plan.Count == 0 )
            {
                throw new ArgumentException( "Plan obnovy je prazdny.", "plan" );
            }

            IRestoreProgress p = progress ?? NullRestoreProgress.Instance;
            PostgresMaintenance maintenance = new PostgresMaintenance( this.trace, this.serverConfig );
            maintenance.Progress = p;

            bool upgrade = maintenance.IsUpgradeNeeded();
            // The count covers stop, optional upgrade, extract, restore, schema update and
            // restart; the restore step is counted separately from extraction. For example,
            // without an upgrade this is 5 steps, with it 6.
            int totalSteps = upgrade ? 6 : 5;
            int step = 0;

            CgmServiceManipulator manipulator = new CgmServiceManipulator( this.trace );

            // 1) Zastavit
            report( p, string.Format( "[{0}/{1}] Zastavení služeb CGMSERVERu", ++step, totalSteps ) );
            // Services are stopped before the try block; if stopping throws, the finally block
            // never runs and no restart is attempted.
            manipulator.StopServices();
            // The enumeration is copied into a list only to count it.
            report( p, string.Format( "  - Zastaveno služeb: {0}", new List<string>( manipulator.StoppedServices ).Count ) );
            try
            {
                // 2) Upgrade PostgreSQL na verzi 10, jen pokud je potřeba
                if ( upgrade )
                {
                    report( p, string.Format( "[{0}/{1}] Upgrade PostgreSQL na verzi 10", ++step, totalSteps ) );
                    maintenance.UpgradeIfNeeded( System.Threading.CancellationToken.None );
                }

                // 3) Restore z archivu
                report( p, string.Format( "[{0}/{1}] Rozbalení archivu", ++step, totalSteps ) );
                // Disposing the extractor closes the extraction scope once the databases are
                // restored from TargetDir, and before the schema update.
                using ( ArchiveExtractor archiveExtract = new ArchiveExtractor( this.trace, this.serverConfig, p ) )
                {
                    archiveExtract.Extract( this.session.ArchivePath );

                    report( p, string.Format( "[{0}/{1}] Obnova databází ({2} z archivu)", ++step, totalSteps, plan.Count ) );
                    RestoreExecutor executor = new RestoreExecutor( this.trace, this.serverConfig, archiveExtract.TargetDir, p );
                    executor.Execute( plan );
                }

                // 4) Aktualizace schémat obnovených databází
                report( p, string.Format( "[{0}/{1}] Aktualizace schémat obnovených databází", ++step, totalSteps ) );
                // The schema update runs after the restore, so databases from older archives are
                // brought to the schema of the running server.
                maintenance.UpdateSchema();
            }
            finally
            {
                // The restart always shows itself as the last step, even when an earlier step
                // threw and the counter stopped sooner.
                report( p, string.Format( "[{0}/{1}] Spuštění zastavených služeb CGMSERVERu", totalSteps, totalSteps ) );
                // This runs on success and on failure alike, so a failed restore never leaves the
                // server's services stopped.
                manipulator.StartStoppedServices();
            }
        }


        //--------------------------------------------------------------------
        /// <summary>
        /// Opens the restore session for a given archive path.
        /// </summary>
        /// <param name="archivePath">The archive path.</param>
        /// <returns>
        /// A successfully opened session.
        /// </returns>
        /// <exception cref="ArgumentException">If <paramref name="archivePath"/>
        /// is null or white space.</exception>
        /// <exception cref="FileNotFoundException">If the archive does not exist.</exception>
        /// <remarks>
        /// This method opens a new restoration session. If invoked repeatedly,
        /// it replaces the previous session.
        /// </remarks>
        public RestoreSession OpenSession( string archivePath )
        {
            if ( string.IsNullOrWhiteSpace( archivePath ) )
            {
                throw new ArgumentException( "Nebyla zadana cesta k archivu.", "archivePath" );
            }

            if ( !File.Exists( archivePath ) )
            {
                throw new FileNotFoundException( string.Format( "Archiv \"{0}\" neexistuje.", archivePath ), archivePath );
            }

            // Logging is attached before any other work, so the pgpass setup, 7-Zip initialization
            // and manifest loading are traced too.
            RestoreLog.Attach( this.trace, this.serverConfig.ResolveValvivexServerRootDir() );

            PgPassHelper.EnsurePgPassConf( this.trace, this.serverConfig.ResolvePostgressPort(), "cgm" );
            ArchiveExtractor.Init7Zip();

            ManifestDocument manifest = new ManifestDocument( archivePath );

            // The target list is read once, when the session opens; databases created or dropped
            // after that are not seen by later BuildPlan calls.
            this.target = new TargetDatabaseCollection( this.serverConfig );
            // The empty interaction serves only to list archive databases; no conflicts are
            // resolved here.
            RestorePlanner planner = new RestorePlanner( this.trace, manifest, this.target, new PrearrangedRestoreUserInteraction( null, null ) );

            IList<ArchiveAisEntry> archiveDatabases = planner.ListArchiveAisDatabases();

            XmlElement docElement = manifest.Doc.DocumentElement;
            this.session = new RestoreSession(
                archivePath,
                manifest,
                getAttribute( docElement, "createDate" ),
                getAttribute( docElement, "computerName" ),
                getAttribute( docElement, "backupType" ),
                archiveDatabases );
            return this.session;
        }

        private static string getAttribute( XmlElement element, string attributeName )
        {
            string value = element == null ? null : element.GetAttribute( attributeName );

            if ( string.IsNullOrWhiteSpace( value ) )
            {
                // A missing or blank attribute becomes a placeholder, so RestoreSession.ToString
                // never shows empty fields.
                return "<neuvedeno>";
            }

            return value;
        }

        private void ensureSession()
        {
            if ( this.session == null )
            {
                throw new InvalidOperationException( "Nejprve je potreba otevrit archiv metodou OpenSession." );
            }
        }

        private void report( IRestoreProgress progress, string message )
        {
            this.trace.TraceInformation( message );
            progress.Message( message );
        }
    }
    //--------------------------------------------------------------------
    /// <summary>
    /// Interfaces restore session-based information about the current
    /// restoration.
    /// </summary>
    public class RestoreSession
    {
        //--------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="RestoreSession"/> class.
        /// </summary>
        /// <param name="archivePath">Path of the archive.</param>
        /// <param name="manifest">The archived manifest.</param>
        /// <param name="createDate">The archive creation date.</param>
        /// <param name="computerName">The archive creation computer.</param>
        /// <param name="backupType">The backup type.</param>
        /// <param name="archiveDatabases">The archived databases being planned.</param>
        public RestoreSession(
            string archivePath,
            ManifestDocument manifest,
            string createDate,
            string computerName,
            string backupType,
            IList<ArchiveAisEntry> archiveDatabases
            )
        {
            this.ArchivePath = archivePath;
            this.Manifest = manifest;
            this.CreateDate = createDate;
            this.ComputerName = computerName;
            this.BackupType = backupType;
            this.ArchiveDatabases = archiveDatabases;
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the databases in archive.
        /// </summary>
        /// <value>
        /// The list of databases in archive.
        /// </value>
        public IList<ArchiveAisEntry> ArchiveDatabases { get; private set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the path of the selected archive.
        /// </summary>
        /// <value>
        /// The path of the selected archive.
        /// </value>
        public string ArchivePath { get; private set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the backup type.
        /// </summary>
        /// <value>
        /// The backup type.
        /// </value>
        public string BackupType { get; private set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the name of the computer the backup had been created on.
        /// </summary>
        /// <value>
        /// The name of the computer.
        /// </value>
        public string ComputerName { get; private set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the creation date of the backup.
        /// </summary>
        /// <value>
        /// The date the archive had been created on.
        /// </value>
        public string CreateDate { get; private set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the XML manifest.
        /// </summary>
        /// <value>
        /// The manifest.
        /// </value>
        public ManifestDocument Manifest { get; private set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return string.Format( "Archiv byl vytvořen dne {0} na počítači {1} (typ zálohy {2}).", this.CreateDate, this.ComputerName, this.BackupType );
        }
    }

    //--------------------------------------------------------------------
    /// <summary>
    /// Manages the collection of databases.
    /// </summary>
    public class TargetDatabaseCollection : IDatabaseCollection
    {
        private readonly IDictionary<string, IDatabaseAisInfo> databases = new Dictionary<string, IDatabaseAisInfo>();
        //--------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="TargetDatabaseCollection" /> class.
        /// </summary>
        public TargetDatabaseCollection( IValvivexServerConfig serverConfig )
        {
            IDatabaseClusterManager clusterManager = new AisSubscribers();

            foreach ( IDatabaseAisInfo database in clusterManager.GetDatabaseAisInfos( serverConfig ) )
            {
                // Assigning by indexer keeps the last entry for a repeated database name instead
                // of throwing. The dictionary uses the default, case-sensitive comparer.
                this.databases[database.DbName] = database;
            }
        }
        #region IDatabaseCollection Members

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the database names.
        /// </summary>
        /// <value>
        /// The database names.
        /// </value>
        public IEnumerable<string> DbNames
        {
            get { return this.databases.Keys; }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the database manifest for database name.
        /// </summary>
        /// <param name="dbName">Name of the database.</param>
        /// <returns>
        /// A database manifest, if the database is present in the list of databases.
        /// </returns>
        public IDatabaseAisInfo GetManifestForDbName( string dbName )
        {
            IDatabaseAisInfo manifest;
            // An unknown name returns null, and RestorePlanner filters null out.
            this.databases.TryGetValue( dbName, out manifest );
            return manifest;
        }

        #endregion
    }
}
