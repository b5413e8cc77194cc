/*
 * Runs the altetro program end to end and checks what it archives and restores. Each test gets an
 * archive path from server.Archive and runs server.Altetro with command-line arguments. It then
 * checks the exit code and console output, the 7z content unpacked by SevenZipExtractor, the
 * manifest, or database rows read through server.Sql. All tests in the "server" collection share
 * one fixture, so a test that deletes rows either restores them from its archive or reinserts
 * them, leaving ten patients in Ais1 as the other tests expect.
 */
using System;
using System.IO;
using altetro;
using SevenZip;
using Xunit;

namespace tests
{
    /// <summary>
    /// The altetro program run as a user runs it, against the stand-in server.
    /// </summary>
    [Collection("server")]
    public class AltetroTests
    {
        private const string Dbid2 = "ais00000002000000000000000000000002";

        /// <summary>
        /// xUnit injects one ServerFixture per collection, so these tests share the same server
        /// state.
        /// </summary>
        private readonly ServerFixture server;

        public AltetroTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void Backup_of_the_whole_server_packs_core_clickbox_manifest_and_every_database()
        {
            string archive = server.Archive("whole.7z");

            var result = server.Altetro(archive, "/parallel:2");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("*** HOTOVO ARCHIVACE USPESNA ***", result.Output);
            // The archive is unpacked into a sibling directory so the per-part files can be
            // checked on disk.
            string content = extract(archive);
            Assert.True(File.Exists(Path.Combine(content, "manifest.xml")));
            Assert.True(File.Exists(Path.Combine(content, "core", "server.xml")));
            Assert.True(File.Exists(Path.Combine(content, "clickbox", "clickbox.xml")));
            foreach (string dbName in new[] { ServerFixture.Ais1, ServerFixture.Ais2, "postgres" })
            {
                // Each database, including postgres itself, is expected as a directory holding
                // toc.dat.
                Assert.True(File.Exists(Path.Combine(content, dbName, "toc.dat")), dbName);
            }
            // Path.ChangeExtension turns "whole.7z" into "whole.altetro.log", so the log is
            // written next to the archive.
            Assert.Contains("*** HOTOVO ARCHIVACE USPESNA ***", File.ReadAllText(Path.ChangeExtension(archive, ".altetro.log")));
        }

        [Fact]
        public void An_existing_archive_is_refused_without_o_and_replaced_with_it()
        {
            string archive = server.Archive("again.7z");
            Assert.Equal(0, server.Altetro(archive, "/parallel:1").ExitCode);
            // The write time is recorded here so the refused run can be shown to leave the
            // existing file untouched.
            DateTime written = File.GetLastWriteTimeUtc(archive);

            var refused = server.Altetro(archive);

            // The cast reads the low byte as signed, so a reported exit code of 253 compares equal
            // to -3.
            Assert.Equal(-3, (sbyte)refused.ExitCode);
            Assert.Contains("!!! HOTOVO ARCHIVACE NEUSPESNA !!!", refused.Output);
            Assert.Equal(written, File.GetLastWriteTimeUtc(archive));
            // With /o the same path is accepted and overwritten.
            Assert.Equal(0, server.Altetro(archive, "/o").ExitCode);
        }

        [Fact]
        public void G3AIS_backup_holds_only_its_database_and_records_it_in_the_manifest()
        {
            string archive = server.Archive("one.7z");

            // The positional arguments are the backup type, the server URL and the dbid.
            Assert.Equal(0, server.Altetro(archive, "G3AIS", "http://g2.local/", Dbid2).ExitCode);

            string content = extract(archive);
            Assert.True(Directory.Exists(Path.Combine(content, ServerFixture.Ais2)));
            Assert.False(Directory.Exists(Path.Combine(content, ServerFixture.Ais1)));
            // The postgres database is still archived alongside the single selected database.
            Assert.True(Directory.Exists(Path.Combine(content, "postgres")));
            ManifestDocument manifest = new ManifestDocument(archive);
            Assert.Equal("G3AIS", manifest.ManifestBackupType);
            // Dbid2.Substring(3) drops the leading "ais" and leaves the 32 hex digits that
            // Guid.Parse accepts.
            Assert.Equal(Guid.Parse(Dbid2.Substring(3)), manifest.ManifestDbId);
            Assert.Equal("http://g2.local/", manifest.ManifestServerUrl);
            Assert.Equal(new[] { ServerFixture.Ais2 }, manifest.DbNames);
        }

        [Fact]
        public void Manifest_prints_the_archived_manifest()
        {
            string archive = server.Archive("printed.7z");
            Assert.Equal(0, server.Altetro(archive).ExitCode);

            var result = server.Altetro(archive, "/manifest");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("<manifest ", result.Output);
            Assert.Contains("dbName=\"" + ServerFixture.Ais2 + "\"", result.Output);
        }

        [Fact]
        public void Restore_puts_back_changed_and_dropped_databases_with_their_registry_rows()
        {
            string archive = server.Archive("restore.7z");
            Assert.Equal(0, server.Altetro(archive).ExitCode);
            // Three kinds of damage are made: lost rows, a dropped database, and emptied registry
            // rows in postgres.
            server.Sql(ServerFixture.Ais1, "DELETE FROM patient WHERE id > 3");
            server.Sql("postgres", "DROP DATABASE " + ServerFixture.Ais2);
            server.Sql("postgres", "DELETE FROM ais_subscription");

            var result = server.Altetro(archive, "/restore", "/v");

            Assert.Equal(0, result.ExitCode);
            // In the verbose output, StartServices must appear after the line for the fourth
            // executed step.
            Assert.True(result.Output.IndexOf("StartServices") > result.Output.IndexOf("Execute #4"), "services start again only after the databases are restored");
            // The counts 10, 20 and 2 are the values captured in the archive, so each kind of
            // damage was undone.
            Assert.Equal(10L, server.Sql(ServerFixture.Ais1, "SELECT count(*) FROM patient"));
            Assert.Equal(20L, server.Sql(ServerFixture.Ais2, "SELECT count(*) FROM patient"));
            Assert.Equal(2L, server.Sql("postgres", "SELECT count(*) FROM ais_subscription"));
        }

        [Fact]
        public void Restore_of_a_G3AIS_archive_touches_only_its_database()
        {
            string archive = server.Archive("onerestore.7z");
            Assert.Equal(0, server.Altetro(archive, "G3AIS", "http://g2.local/", Dbid2).ExitCode);
            server.Sql(ServerFixture.Ais1, "DELETE FROM patient WHERE id > 3");
            server.Sql(ServerFixture.Ais2, "DELETE FROM patient");

            Assert.Equal(0, server.Altetro(archive, "/restore").ExitCode);

            Assert.Equal(20L, server.Sql(ServerFixture.Ais2, "SELECT count(*) FROM patient"));
            // Ais1 keeps only the three rows left by the delete, which shows the G3AIS restore did
            // not touch it.
            Assert.Equal(3L, server.Sql(ServerFixture.Ais1, "SELECT count(*) FROM patient"));
            server.Sql(ServerFixture.Ais1, "INSERT INTO patient SELECT i, 'patient ' || i || ' of ais 1' FROM generate_series(4, 10) i");
        }

        [Fact]
        public void Clone_binds_the_restored_database_to_the_new_G2_server()
        {
            string archive = server.Archive("clone.7z");
            Assert.Equal(0, server.Altetro(archive, "G3AIS", "http://g2.local/", Dbid2).ExitCode);
            server.Sql(ServerFixture.Ais2, "DELETE FROM patient");

            Assert.Equal(0, server.Altetro(archive, "G3AIS", "http://new.local/", Dbid2, "/clone").ExitCode);

            Assert.Equal(20L, server.Sql(ServerFixture.Ais2, "SELECT count(*) FROM patient"));
            // /clone restores the data but writes the new server URL into the registry's aisUrl.
            Assert.Contains("<aisUrl>http://new.local/ais/2</aisUrl>", (string)server.Sql("postgres", "SELECT ais_db FROM ais_subscription WHERE db_name LIKE 'ais00000002%'"));
            Assert.Equal(0, server.Altetro(archive, "/restore").ExitCode);
            // A plain restore writes the archived URL back, so this test leaves the registry as it
            // found it.
            Assert.Contains("<aisUrl>http://g2.local/ais/2</aisUrl>", (string)server.Sql("postgres", "SELECT ais_db FROM ais_subscription WHERE db_name LIKE 'ais00000002%'"));
        }

        [Fact]
        public void Wrong_arguments_give_the_usage_and_failed_operations_a_failure_code()
        {
            string archive = server.Archive("never.7z");

            // A parallel value of 17 is rejected with the usage text and -1, the same code as an
            // unknown backup type.
            var badParallel = server.Altetro(archive, "/parallel:17");
            var badType = server.Altetro(archive, "NOSUCHTYPE");
            var unknownDbid = server.Altetro(archive, "G3AIS", "http://g2.local/", Guid.NewGuid().ToString());
            // Restoring from a path that was never written must fail.
            var missingArchive = server.Altetro(archive, "/restore");

            Assert.Equal(-1, (sbyte)badParallel.ExitCode);
            Assert.Contains("Použití", badParallel.Output);
            Assert.Equal(-1, (sbyte)badType.ExitCode);
            Assert.Equal(-3, (sbyte)unknownDbid.ExitCode);
            Assert.Contains("Nenalezen požadovaný dbid", unknownDbid.Output);
            Assert.NotEqual(0, missingArchive.ExitCode);
            // No failed run may create the archive file.
            Assert.False(File.Exists(archive));
            Assert.Equal(10L, server.Sql(ServerFixture.Ais1, "SELECT count(*) FROM patient"));
        }

        private string extract(string archive)
        {
            // The extraction directory is the archive path plus ".content", so each archive gets
            // its own directory.
            string directory = archive + ".content";
            new SevenZipExtractor(archive).ExtractArchive(directory);
            return directory;
        }
    }
}
