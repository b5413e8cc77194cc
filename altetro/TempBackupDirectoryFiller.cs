/*
 * Plans and runs the sub-operations that fill a temporary backup directory. They are queued in
 * this order: server core files, Clickbox configuration, the manifest, one pg_dump per selected
 * database, and finally the main "postgres" database. For G3AIS backups the database collection is
 * filtered by DbId and must not be empty. Execute runs the queue either one by one with a reporter
 * step each, or in parallel up to Parallelism under a single step. In parallel mode, the first
 * real failure cancels the remaining work and is rethrown. Commit and Rollback both dispose the
 * temporary directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using cgmserverlib;
using System.Xml;
using System.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace altetro
{
    public class TempBackupDirectoryFiller : IOperation
    {
        BackupTempDir backupTempDir;
        IDatabaseCollection databaseInfosForBackup;
        OperationConfigWithDirectory oa;
        int parallelism;
        /// <summary>
        /// The queue fixes the sequential order. Titles and short names are keyed by operation
        /// instance and looked up when each one runs.
        /// </summary>
        Queue<ISubOperation> sops = new Queue<ISubOperation>();
        Dictionary<ISubOperation, string> stepTitles = new Dictionary<ISubOperation, string>();
        Dictionary<ISubOperation, string> shortNames = new Dictionary<ISubOperation, string>();
        private BackupReporter reporter;
        private TraceSource trace;

        public TempBackupDirectoryFiller(TraceSource trace, IDatabaseCollection databaseInfos, OperationConfig oa, BackupReporter reporter)
        {
            this.trace = trace;
            this.reporter = reporter;
            // Values of zero or less are treated as 1, which means sequential execution.
            parallelism = Math.Max(1, oa.Parallelism);

            BackupType backupType = oa.BackupType;
            switch (backupType)
            {
                case BackupType.G3AIS:
                    if (oa.DbId == null)
                    {
                        throw new ArgumentNullException("U BackupType G3AIS je vyžadován zadaný dbId", "oa.DbId");
                    }
                    // The filtered collection is used for the manifest, the per-database dumps and
                    // Init's listing alike.
                    databaseInfosForBackup = new FilteredDatabaseCollection(databaseInfos, oa);
                    if (databaseInfosForBackup.DbNames.Count() == 0)
                    {
                        throw new ArgumentException(String.Format("Nenalezen požadovaný dbid:{0}", oa.DbId.Value), "oa.DbId");
                    }
                    break;
                default:
                    databaseInfosForBackup = databaseInfos;
                    break;
            }

            // The temporary directory is derived from the archive file name without its extension.
            backupTempDir = new BackupTempDir(oa, Path.GetFileNameWithoutExtension(oa.ArchivePath));
            // Config must exist before any sub-operation is built, since each receives it. The
            // core operation's constructor already creates its folder and deletes old files at
            // this point.
            this.oa = new OperationConfigWithDirectory(oa, backupTempDir);

            var coreOperation = new CoreBackupOperation(Config, reporter);
            sops.Enqueue(coreOperation);
            stepTitles[coreOperation] = "Záloha konfigurace jádra serveru (core)";
            shortNames[coreOperation] = "core";

            var clickboxOperation = new ClickboxBackupOperation(Config, reporter);
            sops.Enqueue(clickboxOperation);
            stepTitles[clickboxOperation] = "Záloha konfigurace Clickboxu";
            shortNames[clickboxOperation] = "clickbox";

            var manifestOperation = new ManifestCreatorOperation(Config, databaseInfosForBackup, reporter);
            sops.Enqueue(manifestOperation);
            stepTitles[manifestOperation] = "Vytvoření manifestu zálohy";
            shortNames[manifestOperation] = "manifest";

            int dbTotal = databaseInfosForBackup.DbNames.Count();
            int dbIndex = 0;
            foreach (var info in databaseInfosForBackup.DbNames.Select(dbName => databaseInfosForBackup.GetManifestForDbName(dbName)))
            {
                this.trace.TraceEvent(TraceEventType.Verbose, 0, info.Doc.OuterXml);
                string dbName = info.DbName;
                var operation = new PostgresDbBackupOperation(trace, Config, dbName, reporter);
                operation.Description = Describe(info);
                sops.Enqueue(operation);
                dbIndex++;
                stepTitles[operation] = String.Format("Záloha databáze {0}/{1}: {2}", dbIndex, dbTotal, Describe(info));
                // The short name labels parallel log lines and is cut to 12 characters. A
                // 15-character name keeps its first 12.
                shortNames[operation] = dbName.Length > 12 ? dbName.Substring(0, 12) : dbName;
            }

            var pgOperation = new PostgresDbBackupOperation(trace, Config, "postgres", reporter);
            sops.Enqueue(pgOperation);
            stepTitles[pgOperation] = "Záloha hlavní databáze: postgres";
            shortNames[pgOperation] = "postgres";

            // Matches Execute: the parallel path calls reporter.Step once, and the sequential path
            // once per queued operation. Example: parallelism 4 with 6 operations gives 1 step;
            // parallelism 1 gives 6.
            reporter.AddSteps(parallelism > 1 && sops.Count > 1 ? 1 : sops.Count);
        }

        public OperationConfigWithDirectory Config
        {
            get
            {
                return oa;
            }
        }

        public void Commit()
        {
            backupTempDir.Dispose();
        }

        /// <summary>
        /// If building the full description throws, only the database name is returned.
        /// </summary>
        public static string Describe(IDatabaseAisInfo info)
        {
            string result = info.DbName;
            try
            {
                result = String.Format("{0} ({1}, {2})", info.DbName, info.AisType, info.AisUrl);
            }
            catch (Exception)
            {
            }
            return result;
        }

        public void Execute(System.Threading.CancellationToken cancellationToken)
        {
            // Never more workers than operations; a degree of 1 takes the sequential path.
            int degree = Math.Min(parallelism, sops.Count);
            if (degree <= 1)
            {
                // Enumerating the queue does not dequeue, so sops stays intact for WriteXml.
                foreach (var sop in sops)
                {
                    string title;
                    if (stepTitles.TryGetValue(sop, out title))
                    {
                        reporter.Step(title);
                    }
                    sop.Execute(cancellationToken);
                }
                return;
            }
            executeParallel(degree, cancellationToken);
        }

        private void executeParallel(int degree, CancellationToken cancellationToken)
        {
            reporter.Step(String.Format("Záloha dat - {0} úloh, souběžně max. {1}", sops.Count, degree));

            var sw = Stopwatch.StartNew();

            // Větší operace dělejme nejdřív, ale díky pracovní frontě stejně platí průběžné plánování
            var operations = sops.OrderBy(op => op is PostgresDbBackupOperation ? 0 : 1).ToList();

            object errorLock = new object();
            Exception firstError = null;
            int remaining = operations.Count;

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The linked source lets a failing operation cancel its siblings without
                // cancelling the caller's token.
                var po = new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = cts.Token };
                try
                {
                    // NoBuffering hands out one operation at a time, so a worker that becomes free
                    // takes the next one from the ordered list.
                    Parallel.ForEach(Partitioner.Create(operations, EnumerablePartitionerOptions.NoBuffering), po, op =>
                    {
                        // Operations not yet started are skipped once anything has requested
                        // cancellation.
                        if (cts.IsCancellationRequested)
                        {
                            return;
                        }
                        string title;
                        stepTitles.TryGetValue(op, out title);
                        string shortName;
                        shortNames.TryGetValue(op, out shortName);

                        var operationWatch = Stopwatch.StartNew();
                        // Labels this worker thread's log lines with the short name until the
                        // finally block clears it.
                        BackupReporter.SetContext(shortName);
                        try
                        {
                            reporter.Info("Start: " + (title ?? shortName), null);
                            op.Execute(cts.Token);
                            // remaining is decremented only on success, so the count shown
                            // excludes failed operations.
                            reporter.Info(String.Format("Dokončeno za {0} (zbývá úloh: {1})",
                                BackupReporter.FormatDuration(operationWatch.Elapsed), Interlocked.Decrement(ref remaining)), null);
                        }
                        catch (Exception ex)
                        {
                            lock (errorLock)
                            {
                                // Keeps the first error, except that a real failure replaces an
                                // earlier cancellation. This way the cause is reported, not the
                                // knock-on cancellation.
                                if (firstError == null || (firstError is OperationCanceledException && !(ex is OperationCanceledException)))
                                {
                                    firstError = ex;
                                }
                            }
                            if (!(ex is OperationCanceledException))
                            {
                                reporter.Error(String.Format("Úloha {0} selhala: {1}", shortName, ex.Message));
                            }
                            // Stops the other running operations through the shared linked token.
                            cts.Cancel();
                        }
                        finally
                        {
                            BackupReporter.SetContext(null);
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // With no recorded error, the cancellation came from the caller and is
                    // rethrown as is. Otherwise the recorded error is thrown below.
                    if (firstError == null)
                    {
                        throw;
                    }
                }
            }

            if (firstError != null)
            {
                throw firstError;
            }
            // Covers a caller cancellation that arrived after all operations had already finished
            // without an error.
            cancellationToken.ThrowIfCancellationRequested();

            reporter.Info(String.Format("Všechny úlohy zálohy dokončeny za {0}", BackupReporter.FormatDuration(sw.Elapsed)), null);
        }

        public void Init(System.Threading.CancellationToken cancellationToken)
        {
            // Only logs the plan; the count shown excludes the main postgres database, which is
            // always added.
            List<IDatabaseAisInfo> allInfos = databaseInfosForBackup.DbNames.Select(dbName => databaseInfosForBackup.GetManifestForDbName(dbName)).ToList();
            reporter.Info(String.Format("Typ zálohy: {0}", oa.BackupType), null);
            reporter.Info(String.Format("Dočasný adresář: {0}", backupTempDir.TargetBackupRootDir), null);
            reporter.Info(String.Format("Databází k zálohování: {0} (+ hlavní databáze postgres)", allInfos.Count), null);
            foreach (var info in allInfos)
            {
                reporter.Info("  " + Describe(info), null);
            }
        }

        public void Rollback()
        {
            backupTempDir.Dispose();
        }

        /// <summary>
        /// Writes the configuration, every selected database and each queued sub-operation in its
        /// own "sop" element.
        /// </summary>
        public void WriteXml(XmlWriter w)
        {
            w.WriteAttributeString("type", GetType().Name);
            w.WriteElementString("TargetBackupRootDir", backupTempDir.TargetBackupRootDir);
            foreach (var info in databaseInfosForBackup.DbNames.Select(dbName => databaseInfosForBackup.GetManifestForDbName(dbName)))
            {
                w.WriteStartElement("databaseInfo");
                SerializationToolbox.IDatabaseAisInfoWriteXml(w, info);
                w.WriteEndElement();
            }
            w.WriteStartElement("oa");
            SerializationToolbox.IArchiverConfigWriteXml(w, oa);
            w.WriteEndElement();
            w.WriteStartElement("sops");
            foreach (var sop in sops)
            {
                w.WriteStartElement("sop");
                sop.WriteXml(w);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
    }
}
