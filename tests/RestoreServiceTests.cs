/*
 * Tests eltarix's RestoreService end to end on archives made by running the altetro program with
 * /o. The service keeps state: OpenSession must come first and loads the archive's databases and
 * facts. BuildPlan then turns a RestoreRequest into a PlanResult against the live server, and
 * Execute applies the plan's items, reporting through an optional IRestoreProgress. All tests
 * share one server and change its databases, so each makes its own archive name. The restore
 * checks rely on Ais1 holding ten patient rows when it is backed up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using eltarix;
using Xunit;

namespace tests
{
    /// <summary>
    /// The restore service as the wizard calls it, over archives made by altetro.
    /// </summary>
    [Collection("server")]
    public class RestoreServiceTests
    {
        /// <summary>
        /// Matches the dbid embedded in ServerFixture.Ais1: ais00000001000000000000000000000001
        /// maps to this Guid.
        /// </summary>
        private static readonly Guid Dbid1 = Guid.Parse("00000001-0000-0000-0000-000000000001");

        private readonly ServerFixture server;
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets a fresh
        /// service and no session state carries over between tests.
        /// </summary>
        private readonly RestoreService service = new RestoreService(new TraceSource("test"));

        public RestoreServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void OpenSession_lists_the_archived_AIS_databases_and_the_archive_facts()
        {
            RestoreSession session = service.OpenSession(backup("session.7z"));

            // Databases come back in the order Ais1, Ais2 with their dbids; the facts record a
            // valvivex backup made on this machine with a parseable date.
            Assert.Equal(new[] { ServerFixture.Ais1, ServerFixture.Ais2 }, session.ArchiveDatabases.Select(entry => entry.DbName));
            Assert.Equal(Dbid1, session.ArchiveDatabases[0].Dbid);
            Assert.Equal("valvivex", session.BackupType);
            Assert.Equal(Environment.MachineName, session.ComputerName);
            Assert.True(DateTime.TryParse(session.CreateDate, out _));
        }

        [Fact]
        public void BuildPlan_on_the_same_cluster_replaces_each_database_of_the_same_dbid()
        {
            service.OpenSession(backup("same.7z"));

            // An empty request selects no dbid and, on the cluster the archive came from, plans a
            // same-dbid replacement for every archived database.
            PlanResult result = service.BuildPlan(new RestoreRequest());

            Assert.Equal(PlanResultType.Planned, result.ResultType);
            Assert.Equal(new[] { ServerFixture.Ais1, ServerFixture.Ais2 }, result.Plan.Select(item => item.TargetDbName));
            Assert.All(result.Plan, item => Assert.Equal(RestoreAction.ReplaceSameDbid, item.Action));
        }

        [Fact]
        public void Execute_restores_the_plan_and_reports_its_steps()
        {
            service.OpenSession(backup("execute.7z"));
            // Rows are deleted after the backup so the later count of ten proves the data came
            // from the archive rather than staying in place.
            server.Sql(ServerFixture.Ais1, "DELETE FROM patient");
            IList<RestorePlanItem> plan = service.BuildPlan(new RestoreRequest { SelectedDbid = Dbid1 }).Plan;
            RecordingProgress progress = new RecordingProgress();

            service.Execute(plan, progress);

            Assert.Equal(10L, server.Sql(ServerFixture.Ais1, "SELECT count(*) FROM patient"));
            // Progress must end with the fifth of five step messages and report 100 percent at
            // some point.
            Assert.Equal("[5/5] Spuštění zastavených služeb CGMSERVERu", progress.Messages.Last());
            Assert.Contains(100, progress.Percents);
        }

        [Fact]
        public void A_database_bound_to_the_same_AIS_is_a_conflict_resolved_by_abort_new_url_or_overwrite()
        {
            string archive = backup("conflict.7z");
            // Renaming Ais1 to aisother and changing the dbid inside its subscription row leaves a
            // different database bound to the same AIS, so restoring dbid 1 meets a conflict.
            server.Sql("postgres", "ALTER DATABASE ais00000001000000000000000000000001 RENAME TO aisother");
            server.Sql("postgres", "UPDATE ais_subscription SET db_name = 'aisother', ais_db = replace(ais_db, '00000001-0000', '00000009-0000') WHERE db_name LIKE 'ais00000001%'");
            service.OpenSession(archive);
            RestoreRequest request = new RestoreRequest { SelectedDbid = Dbid1 };

            // With no resolution the result is ConflictsUnresolved; each later call reuses the
            // same request with a new entry in ConflictResolutions, keyed by the archived database
            // name.
            PlanResult unresolved = service.BuildPlan(request);
            request.ConflictResolutions[ServerFixture.Ais1] = ConflictResolution.Abort();
            PlanResult aborted = service.BuildPlan(request);
            // A new AIS URL turns the item into a Create whose document's aisUrl is rewritten; the
            // URL ending in /ais/2, or text that is not a URL, makes BuildPlan throw instead.
            request.ConflictResolutions[ServerFixture.Ais1] = ConflictResolution.ChangeAisUrl("http://g2.local/ais/new");
            RestorePlanItem created = service.BuildPlan(request).Plan.Single();
            request.ConflictResolutions[ServerFixture.Ais1] = ConflictResolution.ChangeAisUrl("http://g2.local/ais/2");
            Assert.Throws<InvalidOperationException>(() => service.BuildPlan(request));
            request.ConflictResolutions[ServerFixture.Ais1] = ConflictResolution.ChangeAisUrl("no url");
            Assert.Throws<InvalidOperationException>(() => service.BuildPlan(request));
            // Overwrite plans ReplaceConflicting: Execute drops aisother, restores Ais1, and
            // leaves one subscription per AIS database, two in all.
            request.ConflictResolutions[ServerFixture.Ais1] = ConflictResolution.Overwrite();
            IList<RestorePlanItem> overwrite = service.BuildPlan(request).Plan;
            service.Execute(overwrite, null);

            Assert.Equal(PlanResultType.ConflictsUnresolved, unresolved.ResultType);
            Assert.Equal("aisother", unresolved.Conflicts.Single().ConflictingTargetDbName);
            Assert.Equal(PlanResultType.Aborted, aborted.ResultType);
            Assert.Equal(RestoreAction.Create, created.Action);
            Assert.Equal(new Uri("http://g2.local/ais/new"), created.AisUrl);
            Assert.Equal("http://g2.local/ais/new", created.Doc.SelectSingleNode("/aisDb/aisUrl").InnerText);
            Assert.Equal(RestoreAction.ReplaceConflicting, overwrite.Single().Action);
            Assert.Equal("aisother", overwrite.Single().ObsoleteDbName);
            // Sql returns null when the query yields no row, which is how the dropped database is
            // detected.
            Assert.Null(server.Sql("postgres", "SELECT datname FROM pg_database WHERE datname = 'aisother'"));
            Assert.Equal(10L, server.Sql(ServerFixture.Ais1, "SELECT count(*) FROM patient"));
            Assert.Equal(1L, server.Sql("postgres", "SELECT count(*) FROM ais_subscription WHERE db_name LIKE 'ais00000001%' AND ais_db LIKE '%00000001-0000%'"));
            Assert.Equal(2L, server.Sql("postgres", "SELECT count(*) FROM ais_subscription"));
        }

        [Fact]
        public void A_missing_archive_a_plan_without_session_and_an_unknown_dbid_throw()
        {
            // Runs before any OpenSession on this fresh service, so BuildPlan must throw for lack
            // of a session.
            Assert.Throws<InvalidOperationException>(() => service.BuildPlan(new RestoreRequest()));
            Assert.Throws<FileNotFoundException>(() => service.OpenSession(server.Archive("none.7z")));
            service.OpenSession(backup("unknown.7z"));
            Assert.Throws<InvalidOperationException>(() => service.BuildPlan(new RestoreRequest { SelectedDbid = Guid.NewGuid() }));
        }

        private string backup(string name)
        {
            string archive = server.Archive(name);
            // Runs the real program with /o so the archive is made as a user would make it; exit
            // code 0 is required before the archive is used.
            Assert.Equal(0, server.Altetro(archive, "/o").ExitCode);
            return archive;
        }

        /// <summary>
        /// Records only messages and percentages; phase calls are accepted and ignored.
        /// </summary>
        private class RecordingProgress : IRestoreProgress
        {
            public readonly List<string> Messages = new List<string>();
            public readonly List<int> Percents = new List<int>();

            public void BeginPhase(string caption)
            {
            }

            public void EndPhase()
            {
            }

            public void Message(string text)
            {
                Messages.Add(text);
            }

            public void Report(int percent)
            {
                Percents.Add(percent);
            }
        }
    }
}
