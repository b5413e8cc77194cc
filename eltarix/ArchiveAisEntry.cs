using System;
using altetro;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// An AIS database of the archive.
    /// </summary>
    public class ArchiveAisEntry
    {
        public ArchiveAisEntry( IDatabaseAisInfo aisInfo )
        {
            this.AisInfo = aisInfo;
        }

        public IDatabaseAisInfo AisInfo { get; private set; }

        public string AisType
        {
            get { return this.AisInfo.AisType; }
        }

        public Uri AisUrl
        {
            get { return this.AisInfo.AisUrl; }
        }

        public Guid Dbid
        {
            get { return this.AisInfo.Dbid; }
        }

        public string DbName
        {
            get { return this.AisInfo.DbName; }
        }
    }
}
