using System;
using System.Collections.Generic;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Answers the planner from a request made beforehand: the chosen scope,
    /// and conflict resolutions by source database name. A conflict without
    /// an answer is collected in <see cref="UnresolvedConflicts"/> and ends the
    /// planning.
    /// </summary>
    public class PrearrangedRestoreUserInteraction : IRestoreUserInteraction
    {
        private readonly IDictionary<string, ConflictResolution> conflictResolutions;
        private readonly Guid? selectedDbid;

        public PrearrangedRestoreUserInteraction( Guid? selectedDbid, IDictionary<string, ConflictResolution> conflictResolutions )
        {
            this.selectedDbid = selectedDbid;
            this.conflictResolutions = conflictResolutions;
            this.UnresolvedConflicts = new List<RestoreConflict>();
        }

        public IList<RestoreConflict> UnresolvedConflicts { get; private set; }

        public Guid? ChooseRestoreScope( IList<ArchiveAisEntry> availableAisDatabases )
        {
            return this.selectedDbid;
        }

        public bool ConfirmPlan( IList<RestorePlanItem> plan )
        {
            return true;
        }

        public ConflictResolution ResolveAisConflict( RestoreConflict conflict )
        {
            ConflictResolution resolution;
            if ( this.conflictResolutions != null && this.conflictResolutions.TryGetValue( conflict.SourceDbName, out resolution ) )
            {
                return resolution;
            }
            this.UnresolvedConflicts.Add( conflict );
            return ConflictResolution.Abort();
        }
    }
}
