/*
 * Wraps another collection and hides every database whose dbid differs from the run's DbId.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace altetro
{
    /// <summary>
    /// The one database of a collection whose dbid is the run's DbId (G3AIS backup).
    /// </summary>
    public class FilteredDatabaseCollection : IDatabaseCollection
    {
        private readonly IDatabaseCollection databases;
        private readonly Guid? dbid;

        public FilteredDatabaseCollection(IDatabaseCollection databases, OperationConfig config)
        {
            this.databases = databases;
            this.dbid = config.DbId;
        }

        public IEnumerable<string> DbNames
        {
            // Looks each name up in the wrapped collection and keeps the matches in a list. When
            // DbId is null, no Guid equals it, so the list is empty.
            get { return databases.DbNames.Where(dbName => databases.GetManifestForDbName(dbName).Dbid == dbid).ToList(); }
        }

        public IDatabaseAisInfo GetManifestForDbName(string dbName)
        {
            IDatabaseAisInfo info = databases.GetManifestForDbName(dbName);
            return info != null && info.Dbid == dbid ? info : null;
        }
    }
}
