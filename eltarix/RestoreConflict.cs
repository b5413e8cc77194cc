using System;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// An archived database bound to an AIS that another database of the
    /// cluster is already bound to.
    /// </summary>
    public class RestoreConflict
    {
        public RestoreConflict( string sourceDbName, string aisType, Uri aisUrl, string conflictingTargetDbName )
        {
            this.SourceDbName = sourceDbName;
            this.AisType = aisType;
            this.AisUrl = aisUrl;
            this.ConflictingTargetDbName = conflictingTargetDbName;
        }

        public string AisType { get; private set; }

        public Uri AisUrl { get; private set; }

        public string ConflictingTargetDbName { get; private set; }

        public string SourceDbName { get; private set; }
    }
}
