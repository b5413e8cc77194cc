/*
 * Compresses the temporary backup directory into a 7z archive and then moves the archive to its
 * final path. Init deals with an existing target file and creates the LZMA2 compressor. Execute
 * stores the manifest file on its own in a new archive, then appends the whole backup root
 * directory to it. It reports throttled progress from compressor events that share one set of
 * counters under a single lock. Commit renames the temporary archive to ArchivePath, and Rollback
 * deletes it. The compressor field is assigned only in Init, so Execute depends on Init having run
 * first.
 */
using System;
using SevenZip;
using System.IO;
using System.Diagnostics;
using cgmserverlib;
using System.Xml;
using System.Xml.XPath;
using System.ServiceProcess;
using System.Threading;

namespace altetro
{
    public class ArchiverOperation : IOperation
    {
        /// <summary>
        /// Created and configured in Init; it stays null until then.
        /// </summary>
        private SevenZipCompressor compressor;
        private IArchiverConfig oa;
        private readonly BackupReporter reporter;
        private TraceSource trace;

        public ArchiverOperation(IArchiverConfig operationAtom, TraceSource trace, BackupReporter reporter)
        {
            oa = operationAtom;
            this.trace = trace;
            this.reporter = reporter;
            // ArchivePath is required up front. The one step added below matches the single
            // reporter.Step call in Execute.
            if (string.IsNullOrEmpty(oa.ArchivePath))
            {
                throw new ArgumentNullException("Nebyla zadána cesta k archivu.");
            }
            reporter.AddSteps(1);
        }

        public void Commit()
        {
            // File.Move fails if ArchivePath already exists. Init removes an existing file there
            // or refuses to continue, so Commit expects the target to be absent.
            File.Move(oa.TemporaryArchiveName, oa.ArchivePath);
            long size = 0;
            // If the size cannot be read it stays 0. This only affects the logged message; the
            // rename has already happened.
            try
            {
                size = new FileInfo(oa.ArchivePath).Length;
            }
            catch (Exception)
            {
            }
            reporter.Info(String.Format("Archiv přejmenován: {0} -> {1} ({2})", Path.GetFileName(oa.TemporaryArchiveName), Path.GetFileName(oa.ArchivePath), BackupReporter.FormatSize(size)), null);
        }

        public void Execute(CancellationToken cancellationToken)
        {
            reporter.Step("Komprese do 7z");
            // Measured before compression starts. It is used in the announcement on the directory
            // pass and for the compression ratio at the end.
            long sourceBytes = BackupReporter.GetDirectorySize(oa.TemporaryBackupRootDir);
            var sw = Stopwatch.StartNew();
            object progressLock = new object();
            // Counts FilesFound events. Execute makes two compression calls, the manifest and then
            // the directory, and progress is reported only from the second FilesFound onward.
            int pass = 0;
            int totalFiles = 0;
            int doneFiles = 0;
            int percent = 0;
            int lastReportedPercent = 0;
            DateTime lastReport = DateTime.Now;
            string currentFile = string.Empty;

            // Throttled progress line. Unless forced, it is written only when percent has risen at
            // least 10 points since the last report, or 15 seconds have passed. Example: last
            // report at 20 %; a 29 % update after 10 s is skipped, 30 % is written, and so is 25 %
            // after 16 s.
            Action<bool> reportProgress = delegate(bool force)
            {
                lock (progressLock)
                {
                    if (pass < 2 || totalFiles == 0)
                    {
                        return;
                    }
                    var now = DateTime.Now;
                    if (!force && percent < lastReportedPercent + 10 && (now - lastReport).TotalSeconds < 15)
                    {
                        return;
                    }
                    lastReportedPercent = percent;
                    lastReport = now;
                    var elapsed = sw.Elapsed;
                    // The remaining time scales the elapsed time by the share still to do.
                    // Example: 25 % after 60 s gives 60 × 75 / 25 = 180 s. Below 1 % it shows "?",
                    // which also avoids dividing by zero.
                    string eta = percent >= 1 ? "~" + BackupReporter.FormatDuration(TimeSpan.FromSeconds(elapsed.TotalSeconds * (100 - percent) / percent)) : "?";
                    // Long paths keep their last 37 characters behind "...", so the shown name is
                    // at most 40 characters.
                    string file = currentFile.Length > 40 ? "..." + currentFile.Substring(currentFile.Length - 37) : currentFile;
                    reporter.Info(String.Format("Komprese {0,3} % | souborů {1}/{2} | uplynulo {3} | zbývá {4} | {5}", percent, doneFiles, totalFiles, BackupReporter.FormatDuration(elapsed), eta, file), null);
                }
            };
            compressor.FileCompressionFinished += (s, e) => { lock (progressLock) { doneFiles++; } };
            // Records the current file and percent, then tries a progress report. A pending
            // cancellation sets e.Cancel so the compressor stops at the next file.
            compressor.FileCompressionStarted += (s, e) =>
            {
                lock (progressLock)
                {
                    currentFile = e.FileName ?? string.Empty;
                    percent = e.PercentDone;
                }
                reporter.Detail(String.Format("compressor_FileCompressionStarted|{0}|{1}", e.FileName, e.PercentDone), null);
                reportProgress(false);
                if (cancellationToken.IsCancellationRequested)
                {
                    e.Cancel = true;
                }
            };
            // Each FilesFound starts a new pass, so all counters and the throttle baseline are
            // reset here.
            compressor.FilesFound += (s, e) =>
            {
                lock (progressLock)
                {
                    pass++;
                    totalFiles = e.Value;
                    doneFiles = 0;
                    percent = 0;
                    lastReportedPercent = 0;
                    lastReport = DateTime.Now;
                }
                reporter.Detail(String.Format("compressor_FilesFound|{0}", e.Value), null);
                // The summary line is written once, for the directory pass only.
                if (pass == 2)
                {
                    reporter.Info(String.Format("Komprimuji {0} souborů ({1}), metoda LZMA", e.Value, BackupReporter.FormatSize(sourceBytes)), null);
                }
            };
            // Percent updates within a file arrive here and also honour cancellation through
            // e.Cancel.
            compressor.Compressing += (s, e) =>
            {
                lock (progressLock)
                {
                    percent = e.PercentDone;
                }
                reportProgress(false);
                if (cancellationToken.IsCancellationRequested)
                {
                    e.Cancel = true;
                }
            };
            // Nejprve manifest zkomprimujeme samostatně
            compressor.CompressionMode = CompressionMode.Create;
            // Create mode starts a fresh archive at TemporaryArchiveName, and the manifest is
            // stored without compression.
            compressor.CompressionLevel = CompressionLevel.None;
            compressor.CompressFiles(oa.TemporaryArchiveName, oa.Manifestpath);
            File.Delete(oa.Manifestpath);

            // A potom už jen zbylé celé adresáře
            compressor.CompressionMode = CompressionMode.Append;
            compressor.CompressionLevel = CompressionLevel.Low;
            compressor.CompressDirectory(oa.TemporaryBackupRootDir, oa.TemporaryArchiveName);

            // The final counters are forced to completion so the last report shows 100 % even if
            // the throttle would skip it.
            lock (progressLock)
            {
                percent = 100;
                doneFiles = totalFiles;
            }
            reportProgress(true);
            long archiveSize = 0;
            try
            {
                archiveSize = new FileInfo(oa.TemporaryArchiveName).Length;
            }
            catch (Exception)
            {
            }
            // The ratio uses integer arithmetic. Example: 200 MB of source and a 50 MB archive
            // print "(25 %)". The ratio is left out when sourceBytes is 0.
            reporter.Info(String.Format("Komprese dokončena: {0} -> {1}{2}, čas {3}", BackupReporter.FormatSize(sourceBytes), BackupReporter.FormatSize(archiveSize), sourceBytes > 0 ? String.Format(" ({0} %)", archiveSize * 100 / sourceBytes) : String.Empty, BackupReporter.FormatDuration(sw.Elapsed)), null);
        }

        public void Init(CancellationToken cancellationToken)
        {
            // An existing archive is deleted only when OverwriteArchive is explicitly true. When
            // it is null or false, Init throws and nothing is compressed.
            if (File.Exists(oa.ArchivePath))
            {
                if (oa.OverwriteArchive.HasValue && oa.OverwriteArchive.Value)
                {
                    reporter.Info(String.Format("Existující archiv bude přepsán: {0}", oa.ArchivePath), null);
                    File.Delete(oa.ArchivePath);
                }
                else
                {
                    throw new ArgumentException(string.Format("cílový soubor \"{0}\" existuje. Pro přepsání přidejte parametr /o.", oa.ArchivePath));
                }
            }
            // Creates the compressor for the 7z format with LZMA2. Execute later sets the mode and
            // level for each pass.
            compressor = new SevenZipCompressor();
            compressor.ArchiveFormat = OutArchiveFormat.SevenZip;
            compressor.CompressionMethod = CompressionMethod.Lzma2;
        }

        public void Rollback()
        {
            // Rollback never throws: a failed delete is only traced.
            try
            {
                File.Delete(oa.TemporaryArchiveName);
            }
            catch (Exception e)
            {
                trace.TraceInformation(e.ToString());
            }
        }

        /// <summary>
        /// Writes an attribute, so the caller must have a start element open. The configuration
        /// goes into a nested "oa" element.
        /// </summary>
        public void WriteXml(XmlWriter w)
        {
            w.WriteAttributeString("type", GetType().Name);
            w.WriteStartElement("oa");
            SerializationToolbox.IArchiverConfigWriteXml(w, oa);
            w.WriteEndElement();
        }
    }
}
