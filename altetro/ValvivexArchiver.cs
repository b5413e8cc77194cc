/*
 * Plans and runs a backup, restore or clone as a queue of IOperation steps and reports progress.
 * Exec runs one request synchronously; a manifest request only traces the archive's manifest XML.
 * A backup plan is a temp-directory filler followed by a 7-Zip archiver, and a restore or clone
 * plan is a temp-directory filler followed by a restorer. Each plan runs through Init, Execute and
 * then Commit or Rollback. An instance runs the same Exec on a background task and captures its
 * trace text in memory. GetBackupStatus reads that text back, and CancelBackup signals the shared
 * token.
 */
using valvivex.servermanager.nt;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace altetro
{
    public class ValvivexArchiver : IDisposable
    {
        public const string TRACE_SOURCE_NAME = "ValvivexArchiver";

        /// <summary>
        /// The background task hands this source's token to Exec, so CancelBackup reaches every
        /// step's Init and Execute.
        /// </summary>
        CancellationTokenSource cts = new CancellationTokenSource();

        Task backgroundTask;

        TraceSource trace;

        /// <summary>
        /// Only GetBackupStatus takes this lock; the trace writes from the background task do not.
        /// </summary>
        object writerLock = new object();

        TextWriterTraceListener captureListener;

        /// <summary>
        /// Starts the run at once. Besides the capture listener, the listeners on the global Trace
        /// collection are copied onto the source, but only once, so listeners added to Trace later
        /// receive nothing.
        /// </summary>
        public ValvivexArchiver(OperationConfig config)
        {
            trace = new TraceSource(TRACE_SOURCE_NAME);
            trace.Switch.Level = SourceLevels.All;

            SafeStringWriter sw = new SafeStringWriter();

            // The listener is kept in captureListener, whose writer GetBackupStatus reads the status
            // text from; it is named TRACE_SOURCE_NAME so Dispose can remove it by that name.
            captureListener = new BackupTraceListener(sw, TRACE_SOURCE_NAME, false, false);

            trace.Listeners.Add(captureListener);

            TaskFactory taskFactory = new TaskFactory(cts.Token);
            foreach (TraceListener l in Trace.Listeners)
            {
                trace.Listeners.Add(l);
            }

            // Because the same token is passed, a cancel that comes before the task starts marks
            // it canceled without running Exec.
            backgroundTask = taskFactory.StartNew(dummy => Exec(trace, taskFactory.CancellationToken, config),
                                                  taskFactory.CancellationToken,
                                                  TaskCreationOptions.LongRunning
                                                );
        }

        /// <summary>
        /// Null while there is no task or it is still running. It is true only when the task ran to
        /// completion, and false when it faulted or was canceled. Exec throws on failure, so a
        /// failed run shows up as faulted.
        /// </summary>
        private bool? backupResult
        {
            get
            {
                bool? result;

                if (backgroundTask != null)
                {
                    if (backgroundTask.IsCompleted || backgroundTask.IsCanceled || backgroundTask.IsFaulted)
                    {
                        result = !backgroundTask.IsCanceled && !backgroundTask.IsFaulted;
                    }
                    else
                    {
                        result = null;
                    }
                }
                else
                {
                    result = null;
                }

                return result;
            }
        }

        /// <summary>
        /// A manifest request returns right after tracing, with no banner, no log files and no
        /// services touched. For the other functions the reporter prints a banner, the plan runs,
        /// and success is reported. A failure is reported and then rethrown unchanged. Log files
        /// exist only for backups and are disposed in every case.
        /// </summary>
        public static void Exec(TraceSource trace, CancellationToken cancellationToken, OperationConfig config)
        {
            if (config.Function == OperationConfig.BasicFunctionType.Manifest)
            {
                // Uses ArchivePath, so with /d the dated name is opened.
                ManifestDocument mDoc = new ManifestDocument(config.ArchivePath);
                trace.TraceEvent(TraceEventType.Information, 0, mDoc.Doc.OuterXml);
                return;
            }

            bool isBackup = config.Function == OperationConfig.BasicFunctionType.Backup;

            BackupReporter reporter = new BackupReporter(trace, config.OperationName);
            BackupLogFiles logFiles = null;
            try
            {
                if (isBackup)
                {
                    // zalozeni "*.altetro.log" souboru jen pro backup a ne i pro restore - bylo by to vedta k tomu ze na db by
                    // byl otevreny log a neslo by ji dropnout pri restore
                    logFiles = new BackupLogFiles(trace, config.ArchivePath, config.Verbose);
                }

                reporter.Banner(config.ArchivePath);
                execOperation(trace, cancellationToken, config, reporter, isBackup);
                reporter.Success(config.ArchivePath, isBackup);
            }
            catch (Exception e)
            {
                reporter.Failure(e);
                throw;
            }
            finally
            {
                if (logFiles != null)
                {
                    logFiles.Dispose();
                }
            }
        }

        /// <summary>
        /// Registers two extra reporter steps for backups only. It runs all Init calls, then all
        /// Execute calls, then, if none failed, all Commit calls over the same plan. An error in
        /// Execute or Commit leads to Rollback on every step and is then rethrown. An Init error is
        /// rethrown at once, with no Rollback.
        /// </summary>
        static void execOperation(TraceSource trace, CancellationToken cancellationToken, OperationConfig config, BackupReporter reporter, bool isBackup)
        {
            if (isBackup)
            {
                reporter.AddSteps(2);
            }

            // The plan is a Queue, and foreach does not dequeue, so each later loop visits the
            // same steps in the same order.
            IEnumerable<IOperation> opsSequence = prepareOperationPlan(trace, config, reporter);

            NtServicesManipulator serviceManipulator = new NtServicesManipulator(trace, cancellationToken);

            Exception evaluationException = null;

            trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #1");

            // For a restore, services are stopped before Init and restarted after Execute, or at
            // once when Init fails.
            if (config.Function == OperationConfig.BasicFunctionType.Restore)
            {
                serviceManipulator.StopServices();
            }

            if (isBackup)
            {
                reporter.Step("Příprava");
            }

            try
            {
                foreach (IOperation op in opsSequence)
                {
                    trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #1.1");
                    op.Init(cancellationToken);
                }
            }
            catch (Exception e)
            {
                trace.TraceEvent(TraceEventType.Verbose, 0, e.ToString());
                if (config.Function == OperationConfig.BasicFunctionType.Restore)
                {
                    serviceManipulator.StartServices();
                }
                throw;
            }

            trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #1.5");

            try
            {
                trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #2");

                foreach (IOperation op in opsSequence)
                {
                    trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #3");
                    op.Execute(cancellationToken);
                }

                trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #4");
            }
            catch (Exception e)
            {
                // Execute stops at the first failing step, so later steps neither execute nor
                // commit.
                evaluationException = e;
                trace.TraceEvent(TraceEventType.Verbose, 0, e.ToString());
            }
            finally
            {
                // For a restore, services are restarted whether Execute succeeded or not, and
                // before any Commit.
                if (config.Function == OperationConfig.BasicFunctionType.Restore)
                {
                    serviceManipulator.StartServices();
                }
            }

            if (evaluationException == null)
            {
                trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #5");

                if (isBackup)
                {
                    reporter.Step("Dokončení - přejmenování archivu a úklid dočasných souborů");
                }

                // Every step's Commit is tried even after an earlier one fails; only the last
                // failure is kept.
                foreach (IOperation op in opsSequence)
                {
                    trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #6");

                    try
                    {
                        op.Commit();
                    }
                    catch (Exception e)
                    {
                        trace.TraceEvent(TraceEventType.Verbose, 0, e.ToString());
                        evaluationException = e;
                    }
                }

                trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #7");
            }

            if (evaluationException != null)
            {
                trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #8");

                reporter.Info("Probíhá úklid po chybě (rollback)");

                // Rollback goes through the steps in plan order, not in reverse, including steps
                // that never executed. A failing Rollback becomes a warning and does not stop the
                // others.
                foreach (IOperation op in opsSequence)
                {
                    trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #9");

                    try
                    {
                        op.Rollback();
                    }
                    catch (Exception e)
                    {
                        reporter.Warning("Rollback se nepodařil: " + e.Message);
                        trace.TraceEvent(TraceEventType.Verbose, 0, e.ToString());
                    }
                }

                trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #10");

                throw evaluationException;
            }

            trace.TraceEvent(TraceEventType.Verbose, 0, "Execute #11");
        }

        /// <summary>
        /// Builds the same plan as a run but only has each step describe itself. The result is
        /// indented XML with a root element that holds one op element per step; nothing is
        /// initialised or executed. A manifest config throws, because the plan builder accepts only
        /// backup, restore and clone.
        /// </summary>
        public static string Prepare(TraceSource trace, CancellationToken cancellationToken, OperationConfig config)
        {
            StringBuilder sb = new StringBuilder();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // With CloseOutput, disposing the XML writer also closes the StringWriter; the
            // StringBuilder stays readable after both are gone.
            settings.CloseOutput = true;

            using (StringWriter sw = new StringWriter(sb))

            using (XmlWriter writer = XmlWriter.Create(sw, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("root");

                IEnumerable<IOperation> opsSequence = prepareOperationPlan(trace, config, new BackupReporter(trace, config.OperationName));

                foreach (IOperation op in opsSequence)
                {
                    writer.WriteStartElement("op");
                    op.WriteXml(writer);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Signals the token and returns without waiting for the task to stop.
        /// </summary>
        public void CancelBackup()
        {
            this.cts.Cancel();
        }

        /// <summary>
        /// Removes the capture listener from the source by its name and disposes the token source,
        /// without waiting for the task.
        /// </summary>
        public void Dispose()
        {
            this.trace.Listeners.Remove(TRACE_SOURCE_NAME);
            cts.Dispose();
        }

        public bool? GetBackupStatus(out string progress, int? limit, int? offset)
        {
            lock (writerLock)
            {
                // The result is read before the text, so a finished result comes with the whole text.
                bool? result = backupResult;

                progress = string.Empty;

                if (captureListener != null)
                {
                    captureListener.Flush();

                    // A writer that is not a StringWriter gives null here, and progress then stays
                    // empty.
                    StringWriter sw = captureListener.Writer as StringWriter;

                    if (sw != null)
                    {
                        progress = sw.ToString();

                        // Without a limit or offset the text comes back unchanged; the windowed
                        // form rebuilds it with AppendLine.
                        if (limit.HasValue || offset.HasValue)
                        {
                            StringBuilder sb = new StringBuilder();

                            StringReader reader = new StringReader(progress);

                            using (reader)
                            {
                                string line = String.Empty;

                                if (offset != null)
                                {
                                    for (int i = 0; i < offset; i++)
                                    {
                                        line = reader.ReadLine();
                                        if (line == null) break; // reached end of file;
                                    }
                                }

                                // An offset beyond the last line leaves line null, so the result
                                // is empty.
                                if (line != null)
                                {
                                    if (limit.HasValue)
                                        for (int i = 0; i < limit; i++)
                                        {
                                            line = reader.ReadLine();
                                            if (line == null) break; // reached end of file
                                            sb.AppendLine(line);
                                        }
                                    else
                                        while ((line = reader.ReadLine()) != null) sb.AppendLine(line);
                                }
                            }

                            progress = sb.ToString();
                        }
                        else
                            progress = sw.ToString();
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// The filler is queued before the archiver. The archiver receives the filler's Config, not
        /// the operation config.
        /// </summary>
        static void backup(TraceSource trace,
                                    OperationConfig config,
                                    IDatabaseCollection databaseInfos,
                                    Queue<IOperation> ops,
                                    BackupReporter reporter)
        {
            TempBackupDirectoryFiller tempBackupDirectoryFiller = new TempBackupDirectoryFiller(trace,
                                                                                                databaseInfos,
                                                                                                config,
                                                                                                reporter);

            ops.Enqueue(tempBackupDirectoryFiller);

            ArchiverOperation zip = new ArchiverOperation(tempBackupDirectoryFiller.Config, trace, reporter);
            ops.Enqueue(zip);
        }

        /// <summary>
        /// Points the SevenZip library at 7z64.dll in a 64-bit process and at 7z.dll otherwise,
        /// looked up next to the executing assembly. CodeBase is a URI, so it is turned into a
        /// local path first.
        /// </summary>
        public static void Init7Zip()
        {
            //http://stackoverflow.com/questions/10103021/cannot-missinfo-archive-using-sevenzipcompressor-from-windows-service

            string codeBase = Assembly.GetExecutingAssembly().CodeBase;
            Uri sevenZipAssemblyUri = new Uri(codeBase);
            string sevenZipAssemblyPath = sevenZipAssemblyUri.LocalPath;
            string sevenZipAssemblyDir = Path.GetDirectoryName(sevenZipAssemblyPath);

            bool is64Process = (IntPtr.Size == 8);
            string dllName = is64Process ? "7z64.dll" : "7z.dll";

            string libPath = Path.Combine(sevenZipAssemblyDir, dllName);

            SevenZip.SevenZipBase.SetLibraryPath(libPath);
        }

        /// <summary>
        /// Runs for every plan and for Prepare, so the 7-Zip path is set each time, for restores
        /// too. Clone builds exactly the same plan as Restore.
        /// </summary>
        private static IEnumerable<IOperation> prepareOperationPlan(TraceSource trace, OperationConfig config, BackupReporter reporter)
        {
            IDatabaseCollection databaseInfos;

            databaseInfos = new PostgresDatabaseCollection(config.ServerConfig);

            Init7Zip();

            Queue<IOperation> ops = new Queue<IOperation>();

            switch (config.Function)
            {
                case OperationConfig.BasicFunctionType.Backup:
                    backup(trace, config, databaseInfos, ops, reporter);
                    break;

                case OperationConfig.BasicFunctionType.Restore:
                case OperationConfig.BasicFunctionType.Clone:
                    restore(trace, config, databaseInfos, ops);
                    break;

                default:
                    throw new ArgumentException(string.Format("Zadána nepodporovaná operace: {0}", config.Function), "Function");
            }

            return ops;
        }

        /// <summary>
        /// Same pairing as in backup: the restorer gets the filler's Config and the database
        /// collection.
        /// </summary>
        static void restore(TraceSource trace,
                                     OperationConfig config,
                                     IDatabaseCollection databaseInfos,
                                     Queue<IOperation> ops)
        {
            TempRestoreDirectoryFiller tempFolderFiller = new TempRestoreDirectoryFiller(config, trace);
            ops.Enqueue(tempFolderFiller);

            RestorerOperation restorer = new RestorerOperation(tempFolderFiller.Config, trace, databaseInfos);
            ops.Enqueue(restorer);
        }
    }
}
