/*
 * Builds the restore plan by comparing each archived database's manifest (dbid, AIS type, AIS URL)
 * with the databases already on the target. CreatePlan reads all target infos once, filters the
 * archive entries and passes each one to createPlanItem. That method matches by dbid first and
 * then by AIS. Only an AIS match with a different dbid asks the user interaction how to proceed.
 * When every entry has an item, validateNoDuplicateAis checks the combined result for two
 * databases bound to the same AIS. Fields are set in the constructor, and the planner keeps no
 * other state between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using altetro;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Sestavuje plán obnovy.
    /// </summary>
    /// <remarks>
    /// Prochází seznam databází v archivu, zjišťuje, jestli v databázovém clusteru
    /// existuje databáze se stejným dbid, nebo s jiným dbid, ale se stejným AISem,
    /// a v těchto případech se případně dotazuje uživatele, jak má postupovat.
    /// </remarks>
    public class RestorePlanner
    {
        /// <summary>
        /// Archive and target are read through the same interface, and the planner only reads
        /// DbNames and GetManifestForDbName from them.
        /// </summary>
        private readonly IDatabaseCollection archive;
        private readonly IDatabaseCollection target;
        private readonly TraceSource trace;
        /// <summary>
        /// Consulted only when an archived database shares its AIS with a target database that has
        /// a different dbid.
        /// </summary>
        private readonly IRestoreUserInteraction userInteraction;

        //--------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="RestorePlanner"/> class.
        /// </summary>
        /// <param name="trace">The log trace source.</param>
        /// <param name="archive">The archive database collection source.</param>
        /// <param name="target">The target database collection source.</param>
        /// <param name="userInteraction">The user interface.</param>
        public RestorePlanner( TraceSource trace, IDatabaseCollection archive, IDatabaseCollection target, IRestoreUserInteraction userInteraction )
        {
            this.trace = trace;
            this.archive = archive;
            this.target = target;
            this.userInteraction = userInteraction;
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Sets up the restoration plan.
        /// </summary>
        /// <param name="selectedDbid">A null value when all archived databasees are to be restored; a dbid when only one database is to be restored.</param>
        /// <returns>null when the process is to be aborted; a restoration plan otherwise.</returns>
        public IList<RestorePlanItem> CreatePlan( Guid? selectedDbid )
        {
            // Vytvořit list všech dbid i AISů pro databáze na cílovém počítači
            List<IDatabaseAisInfo> targetInfos = target.DbNames.Select( dbName => target.GetManifestForDbName( dbName ) ).Where( info => info != null ).ToList();

            // Vytvořit list všech dbid i AISů pro databáze v archívu
            List<ArchiveAisEntry> archiveDatabases = ListArchiveAisDatabases()
                .Where( entry => !selectedDbid.HasValue || selectedDbid.Value.Equals( entry.Dbid ) )
                .ToList();

            // A selected dbid that matches nothing is an error. With no selection, an empty
            // archive simply yields an empty plan.
            if ( selectedDbid.HasValue && archiveDatabases.Count == 0 )
            {
                throw new InvalidOperationException( string.Format( "Archiv neobsahuje databázi s dbid {0}.", selectedDbid.Value.ToString( "N" ) ) );
            }

            List<RestorePlanItem> plan = new List<RestorePlanItem>();

            foreach ( ArchiveAisEntry entry in archiveDatabases )
            {
                RestorePlanItem item = this.createPlanItem( entry, targetInfos );
                if ( item == null )
                {
                    // A null item means the conflict was resolved by neither overwrite nor URL
                    // change, so items already collected are discarded and the caller receives
                    // null.
                    return null;
                }
                plan.Add( item );
            }

            // Runs only after all items exist, because a duplicate may arise between two archive
            // entries and not only against the target.
            this.validateNoDuplicateAis( plan, targetInfos );

            return plan;
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Lists information about all databases in the archived manifest.
        /// </summary>
        /// <returns>A list of AIS information for all databases in the archived manifest.</returns>
        public IList<ArchiveAisEntry> ListArchiveAisDatabases()
        {
            List<ArchiveAisEntry> archiveDatabases = new List<ArchiveAisEntry>();

            foreach ( string dbName in archive.DbNames )
            {
                // Names whose manifest lookup returns null are skipped, so they never appear in a
                // plan.
                IDatabaseAisInfo info = archive.GetManifestForDbName( dbName );
                if ( info != null )
                {
                    archiveDatabases.Add( new ArchiveAisEntry( info ) );
                }
            }

            return archiveDatabases;
        }

        private static XmlDocument cloneWithAisUrl( XmlDocument doc, string newAisUrl )
        {
            // Deep clone, so the archive entry's own manifest document keeps its original URL.
            XmlDocument clone = (XmlDocument)doc.CloneNode( true );
            XmlNode node = clone.SelectSingleNode( "/aisDb/aisUrl" );

            if ( node == null )
            {
                throw new InvalidOperationException( "V manifestu databáze není uvedena aisUrl." );
            }

            node.InnerText = newAisUrl;

            return clone;
        }

        /// <summary>
        /// Any null type or URL gives false, so databases without an AIS never conflict. The type
        /// is compared case-insensitively, and the URL with Uri.Equals.
        /// </summary>
        private static bool isSameAis( IDatabaseAisInfo info, string aisType, Uri aisUrl )
        {
            return info.AisType != null
                && info.AisUrl != null
                && aisUrl != null
                && info.AisType.Equals( aisType, StringComparison.OrdinalIgnoreCase )
                && info.AisUrl.Equals( aisUrl );
        }

        private RestorePlanItem createPlanItem( ArchiveAisEntry entry, IList<IDatabaseAisInfo> targetInfos )
        {
            RestorePlanItem item;

            // A dbid match wins over an AIS match: a database with the same dbid is replaced even
            // if its AIS differs.
            IDatabaseAisInfo info = targetInfos.FirstOrDefault( t => t.Dbid.Equals( entry.Dbid ) );

            if ( info != null )
            {
                this.trace.TraceInformation( string.Format( "plan|sameDbid|{0}", entry.DbName ) );

                // Keeps the existing target name and the target's AIS type and URL, and passes no
                // manifest document.
                item = new RestorePlanItem( RestoreAction.ReplaceSameDbid, entry.DbName, info.DbName, info.AisType, info.AisUrl, null );
            }
            else
            {
                // When several target databases share the AIS, only the first one is named in the
                // conflict.
                IDatabaseAisInfo t = targetInfos.FirstOrDefault( s => isSameAis( s, entry.AisType, entry.AisUrl ) );

                if ( t == null )
                {
                    this.trace.TraceInformation( string.Format( "plan|create|{0}", entry.DbName ) );

                    item = new RestorePlanItem( RestoreAction.Create, entry.DbName, entry.DbName, entry.AisType, entry.AisUrl, entry.AisInfo.Doc );
                }
                else
                {
                    this.trace.TraceInformation( string.Format( "plan|conflict|{0}|{1}", entry.DbName, t.DbName ) );

                    RestoreConflict conflict = new RestoreConflict( entry.DbName, entry.AisType, entry.AisUrl, t.DbName );

                    ConflictResolution resolution = this.userInteraction.ResolveAisConflict( conflict );

                    switch ( resolution.ResolutionType )
                    {
                        case ConflictResolutionType.Overwrite:
                            // The extra last argument is the conflicting database to be removed,
                            // which validateNoDuplicateAis later treats as replaced.
                            item = new RestorePlanItem( RestoreAction.ReplaceConflicting, entry.DbName, entry.DbName, entry.AisType, entry.AisUrl, entry.AisInfo.Doc, t.DbName );

                            break;

                        case ConflictResolutionType.ChangeAisUrl:
                            // The clone is made before the URL is validated, so a manifest without
                            // aisUrl throws before a bad URL would.
                            XmlDocument clone = cloneWithAisUrl( entry.AisInfo.Doc, resolution.NewAisUrl );

                            Uri newUrl;
                            if ( !Uri.TryCreate( resolution.NewAisUrl, UriKind.Absolute, out newUrl ) )
                            {
                                throw new InvalidOperationException( string.Format( "Zadaná adresa AISu \"{0}\" není platná url adresa.", resolution.NewAisUrl ) );
                            }

                            // The new URL is checked here only against the target. A clash with
                            // another plan item is caught later by validateNoDuplicateAis.
                            if ( targetInfos.Any( s => isSameAis( s, entry.AisType, newUrl ) ) )
                            {
                                throw new InvalidOperationException( string.Format( "Na AIS {0} {1} je již napojena jiná databáze. Obnovu není možné provést.", entry.AisType, newUrl ) );
                            }

                            item = new RestorePlanItem( RestoreAction.Create, entry.DbName, entry.DbName, entry.AisType, newUrl, clone );

                            break;

                        // Every other resolution type produces null, which makes CreatePlan return
                        // null.
                        default:
                            item = null;
                            break;
                    }
                }
            }
            return item;
        }

        private void validateNoDuplicateAis( IList<RestorePlanItem> plan, IList<IDatabaseAisInfo> targetInfos )
        {
            List<Tuple<string, string, string>> aises = new List<Tuple<string, string, string>>();
            // Collects every target name the plan writes to, compared case-insensitively, and then
            // adds each obsolete name. Existing databases in this set are not counted against the
            // plan.
            HashSet<string> replacedDbNames = new HashSet<string>( plan.Select( p => p.TargetDbName ), StringComparer.OrdinalIgnoreCase );
            foreach ( string item in plan.Select( p => p.ObsoleteDbName ).Where( name => name != null ) )
            {
                replacedDbNames.Add( item );
            }

            // Replaced or removed target databases are left out, because their AIS binding is
            // superseded by the plan item.
            foreach ( IDatabaseAisInfo target in targetInfos.Where( info => !replacedDbNames.Contains( info.DbName ) ) )
            {
                if ( target.AisType != null && target.AisUrl != null )
                {
                    // Keys are upper-cased type and original URL text, so URLs that differ only in
                    // letter case count as the same AIS.
                    aises.Add( Tuple.Create( target.DbName, target.AisType.ToUpperInvariant(), target.AisUrl.OriginalString.ToUpperInvariant() ) );
                }
            }

            foreach ( RestorePlanItem item in plan )
            {
                if ( item.AisType != null && item.AisUrl != null )
                {
                    aises.Add( Tuple.Create( item.TargetDbName, item.AisType.ToUpperInvariant(), item.AisUrl.OriginalString.ToUpperInvariant() ) );
                }
            }

            // Only the first duplicate group is reported. For example, if untouched target
            // database A and plan item B both use type X with the same URL, the message lists "A,
            // B".
            var duplicateAis = aises.GroupBy( t => Tuple.Create( t.Item2, t.Item3 ) ).FirstOrDefault( g => g.Count() > 1 );
            if ( duplicateAis != null )
            {
                throw new InvalidOperationException( string.Format(
                    "Po obnově by v databázovém clusteru vznikly databáze {0} napojené na stejný AIS {1} {2}. Obnovu není možné provést.",
                    string.Join( ", ", duplicateAis.Select( t => t.Item1 ).ToArray() ),
                    duplicateAis.Key.Item1,
                    duplicateAis.Key.Item2 ) );
            }
        }
    }
}
