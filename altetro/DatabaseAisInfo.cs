/*
 * Wraps an AIS database's name and its aisDb document, and reads each property from that document
 * again on every access, so later edits to Doc show through.
 */
using System;
using System.Xml;

namespace altetro
{
    /// <summary>
    /// An AIS database read from its &lt;aisDb&gt; document; a missing or malformed aisUrl reads as null.
    /// </summary>
    public class DatabaseAisInfo : IDatabaseAisInfo
    {
        public DatabaseAisInfo(string dbName, XmlDocument doc)
        {
            DbName = dbName;
            Doc = doc;
        }

        public string DbName { get; private set; }

        public XmlDocument Doc { get; private set; }

        public Guid Dbid
        {
            // Unlike the other properties, a missing or non-GUID dbid makes this getter throw
            // instead of returning null.
            get { return Guid.Parse(Doc.SelectSingleNode("/aisDb/dbid").InnerText); }
        }

        public string AisType
        {
            get { return Doc.SelectSingleNode("/aisDb/aisType")?.InnerText; }
        }

        public Uri AisUrl
        {
            get
            {
                Uri url;
                return Uri.TryCreate(Doc.SelectSingleNode("/aisDb/aisUrl")?.InnerText, UriKind.Absolute, out url) ? url : null;
            }
        }
    }
}
