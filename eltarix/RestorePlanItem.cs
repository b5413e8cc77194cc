using System;
using System.Xml;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// One step of the restore plan: which archived database goes into which
    /// database of the cluster, and how.
    /// </summary>
    public class RestorePlanItem
    {
        /// <param name="doc">The &lt;aisDb&gt; document to register the restored database with; null keeps the target's registration.</param>
        /// <param name="obsoleteDbName">The conflicting database removed by <see cref="RestoreAction.ReplaceConflicting"/>.</param>
        public RestorePlanItem( RestoreAction action, string sourceDbName, string targetDbName, string aisType, Uri aisUrl, XmlDocument doc, string obsoleteDbName = null )
        {
            this.Action = action;
            this.SourceDbName = sourceDbName;
            this.TargetDbName = targetDbName;
            this.AisType = aisType;
            this.AisUrl = aisUrl;
            this.Doc = doc;
            this.ObsoleteDbName = obsoleteDbName;
        }

        public RestoreAction Action { get; private set; }

        public string AisType { get; private set; }

        public Uri AisUrl { get; private set; }

        public XmlDocument Doc { get; private set; }

        public string ObsoleteDbName { get; private set; }

        public string SourceDbName { get; private set; }

        public string TargetDbName { get; private set; }
    }
}
