using System;
using System.Xml;

namespace altetro
{
    /// <summary>
    /// One AIS database: its name and its &lt;aisDb&gt; document with dbid, aisType and aisUrl.
    /// </summary>
    public interface IDatabaseAisInfo
    {
        string DbName { get; }

        Guid Dbid { get; }

        string AisType { get; }

        Uri AisUrl { get; }

        XmlDocument Doc { get; }
    }
}
