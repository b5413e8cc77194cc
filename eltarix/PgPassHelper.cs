using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Keeps the pgpass.conf entry through which the PostgreSQL client
    /// tools log in without a prompt, in the file and form that altetro's
    /// Program.PatchPgPassConf writes.
    /// </summary>
    public static class PgPassHelper
    {
        /// <summary>
        /// Adds the entry for the port and user unless the file has it. Any
        /// error is only traced, so the restore goes on without the file.
        /// </summary>
        public static void EnsurePgPassConf( TraceSource trace, string port, string user )
        {
            try
            {
                string pgpassConf = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), @"postgresql\pgpass.conf" );
                string entry = string.Format( "127.0.0.1:{0}:*:{1}:PASSWORD_PLACEHOLDER", port, user );
                Directory.CreateDirectory( Path.GetDirectoryName( pgpassConf ) );
                if ( !File.Exists( pgpassConf ) || !File.ReadAllLines( pgpassConf ).Contains( entry ) )
                {
                    File.AppendAllLines( pgpassConf, new[] { entry } );
                }
                trace.TraceEvent( TraceEventType.Verbose, 0, string.Format( "pgpass|{0}|{1}:{2}", pgpassConf, port, user ) );
            }
            catch ( Exception e )
            {
                trace.TraceInformation( e.ToString() );
            }
        }
    }
}
