using System;
using System.Collections.Generic;
using System.Xml;
using cgmserverlib;
using Npgsql;

namespace altetro
{
    /// <summary>
    /// The AIS databases of the running cluster: the databases that have a row in the AIS
    /// subscription registry (table ais_subscription in database postgres), each with its
    /// &lt;aisDb&gt; document. The list is read once, when the collection is created.
    /// </summary>
    public class PostgresDatabaseCollection : IDatabaseCollection
    {
        private readonly Dictionary<string, IDatabaseAisInfo> databases = new Dictionary<string, IDatabaseAisInfo>();

        public PostgresDatabaseCollection(IValvivexServerConfig serverConfig)
        {
            using (NpgsqlConnection connection = Open(serverConfig.ResolvePostgressPort(), "valvivex", "postgres"))
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT s.db_name, s.ais_db FROM ais_subscription s JOIN pg_database d ON d.datname = s.db_name ORDER BY s.db_name", connection))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(reader.GetString(1));
                    databases[reader.GetString(0)] = new DatabaseAisInfo(reader.GetString(0), doc);
                }
            }
        }

        public IEnumerable<string> DbNames
        {
            get { return databases.Keys; }
        }

        public IDatabaseAisInfo GetManifestForDbName(string dbName)
        {
            IDatabaseAisInfo info;
            databases.TryGetValue(dbName, out info);
            return info;
        }

        /// <summary>
        /// Opens a connection to the cluster on loopback; without pooling, so that a database can
        /// be dropped as soon as its connection is closed.
        /// </summary>
        public static NpgsqlConnection Open(string port, string user, string database)
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.Host = "127.0.0.1";
            builder.Port = int.Parse(port);
            builder.Username = user;
            builder.Database = database;
            builder.Pooling = false;
            NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Writes the database's row of the registry, replacing the one it had.
        /// </summary>
        public static void Register(NpgsqlConnection connection, string dbName, XmlDocument doc)
        {
            using (NpgsqlCommand command = new NpgsqlCommand("INSERT INTO ais_subscription (db_name, ais_db) VALUES (@name, @doc) ON CONFLICT (db_name) DO UPDATE SET ais_db = EXCLUDED.ais_db", connection))
            {
                command.Parameters.AddWithValue("name", dbName);
                command.Parameters.AddWithValue("doc", doc.OuterXml);
                command.ExecuteNonQuery();
            }
        }

        public static void Unregister(NpgsqlConnection connection, string dbName)
        {
            using (NpgsqlCommand command = new NpgsqlCommand("DELETE FROM ais_subscription WHERE db_name = @name", connection))
            {
                command.Parameters.AddWithValue("name", dbName);
                command.ExecuteNonQuery();
            }
        }
    }
}
