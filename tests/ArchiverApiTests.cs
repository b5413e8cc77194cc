/*
 * Runs the altetro archiver API against the shared server. Each test builds an OperationConfig
 * from command-line style arguments, hands it to ValvivexArchiver, and polls GetBackupStatus until
 * it returns a non-null result. The tests check four things: the status can be read back a page at
 * a time, a backup cancelled before completion ends false with neither the archive nor its .part
 * file left, the static Prepare returns an XML plan without creating the archive, and
 * PcdrArchiver, given Init then Execute, leaves DATA.cbk in its folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using altetro;
using Xunit;

namespace tests
{
    /// <summary>
    /// The class API that callers outside the program use.
    /// </summary>
    [Collection("server")]
    public class ArchiverApiTests
    {
        /// <summary>
        /// Shared by every test class of the "server" collection, so each test uses its own archive
        /// name to avoid collisions in the shared work folder.
        /// </summary>
        private readonly ServerFixture server;

        public ArchiverApiTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void ValvivexArchiver_backs_up_in_the_background_and_gives_its_status_in_pages()
        {
            string archive = server.Archive("api.7z");
            string status;
            bool? result;

            using (ValvivexArchiver archiver = new ValvivexArchiver(OperationConfig.ParseCommandLineArgs(new[] { archive })))
            {
                // waitFor returns only once the backup reports a final result, so the paging check
                // below compares against the finished status text.
                result = waitFor(archiver, out status);
                string page;
                // With arguments 2 and 1 the expected page is the second and third status lines,
                // each ending in a newline: for status lines A, B, C, D the page is B and C.
                archiver.GetBackupStatus(out page, 2, 1);
                string[] lines = status.Split(Environment.NewLine);
                Assert.Equal(lines[1] + Environment.NewLine + lines[2] + Environment.NewLine, page);
            }

            Assert.True(result);
            Assert.EndsWith("*** HOTOVO ARCHIVACE USPESNA ***", status.TrimEnd());
            Assert.True(File.Exists(archive));
            // A second run over the finished archive with /manifest reads it back, and its status
            // must name the second AIS database.
            using (ValvivexArchiver archiver = new ValvivexArchiver(OperationConfig.ParseCommandLineArgs(new[] { archive, "/manifest" })))
            {
                Assert.True(waitFor(archiver, out status));
            }
            Assert.Contains("dbName=\"" + ServerFixture.Ais2 + "\"", status);
        }

        [Fact]
        public void A_cancelled_backup_fails_and_leaves_no_archive()
        {
            string archive = server.Archive("cancelled.7z");
            string status;
            bool? result;

            using (ValvivexArchiver archiver = new ValvivexArchiver(OperationConfig.ParseCommandLineArgs(new[] { archive })))
            {
                // Cancelling straight after construction, before the first poll, is expected to
                // make the background backup end with false.
                archiver.CancelBackup();
                result = waitFor(archiver, out status);
            }

            Assert.False(result);
            Assert.False(File.Exists(archive));
            // Neither the final name nor the temporary name with .part appended may survive a
            // cancelled backup.
            Assert.False(File.Exists(archive + ".part"));
        }

        [Fact]
        public void Prepare_gives_the_plan_as_XML_and_runs_nothing()
        {
            string archive = server.Archive("prepared.7z");

            // Prepare is static and takes its own trace source and token; the plan's root lists op
            // elements in run order, the directory filler before the archiver operation.
            string xml = ValvivexArchiver.Prepare(new TraceSource("test"), CancellationToken.None, OperationConfig.ParseCommandLineArgs(new[] { archive }));

            XDocument plan = XDocument.Parse(xml);
            Assert.Equal(new[] { "TempBackupDirectoryFiller", "ArchiverOperation" }, plan.Root.Elements("op").Select(op => (string)op.Attribute("type")));
            Assert.Contains(ServerFixture.Ais1, xml);
            Assert.False(File.Exists(archive));
        }

        [Fact]
        public void PcdrArchiver_asks_the_Cache_server_to_back_up_into_the_folder()
        {
            string directory = Path.Combine(server.WorkDir, "pcdr");
            PcdrArchiver archiver = new PcdrArchiver("http://cache.local/", directory);

            archiver.Init(CancellationToken.None);
            archiver.Execute(CancellationToken.None);

            Assert.True(File.Exists(Path.Combine(directory, "DATA.cbk")));
        }

        private static bool? waitFor(ValvivexArchiver archiver, out string status)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            bool? result;
            // Polls every 100 ms while null means still running; after two minutes it returns
            // null, which fails the callers' Assert.True and Assert.False checks instead of
            // hanging the test.
            while ((result = archiver.GetBackupStatus(out status, null, null)) == null && stopwatch.Elapsed < TimeSpan.FromMinutes(2))
            {
                Thread.Sleep(100);
            }
            return result;
        }
    }
}
