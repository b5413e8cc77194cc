using System;
using System.Diagnostics;
using System.IO;
using altetro;
using cgmserverlib;
using SevenZip;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Unpacks an archive into the folder "restore" under the server root,
    /// reporting the progress; Dispose removes the folder.
    /// </summary>
    public class ArchiveExtractor : IDisposable
    {
        private readonly IRestoreProgress progress;
        private readonly TraceSource trace;

        public ArchiveExtractor( TraceSource trace, IValvivexServerConfig serverConfig, IRestoreProgress progress )
        {
            this.trace = trace;
            this.progress = progress;
            this.TargetDir = Path.Combine( serverConfig.ResolveValvivexServerRootDir(), "restore" );
        }

        public string TargetDir { get; private set; }

        public static void Init7Zip()
        {
            ValvivexArchiver.Init7Zip();
        }

        public void Dispose()
        {
            if ( Directory.Exists( this.TargetDir ) )
            {
                Directory.Delete( this.TargetDir, true );
            }
        }

        public void Extract( string archivePath )
        {
            this.Dispose();
            this.trace.TraceInformation( string.Format( "extract|{0}|{1}", archivePath, this.TargetDir ) );
            this.progress.BeginPhase( "Rozbalení archivu" );
            using ( SevenZipExtractor extractor = new SevenZipExtractor( archivePath ) )
            {
                extractor.Extracting += ( s, e ) => this.progress.Report( e.PercentDone );
                extractor.ExtractArchive( this.TargetDir );
            }
            this.progress.EndPhase();
        }
    }
}
