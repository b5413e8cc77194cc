using System.Collections.Generic;

namespace altetro
{
    /// <summary>
    /// AIS databases by name.
    /// </summary>
    public interface IDatabaseCollection
    {
        IEnumerable<string> DbNames { get; }

        IDatabaseAisInfo GetManifestForDbName(string dbName);
    }
}
