using System;
using System.Diagnostics;
using System.Windows;

namespace eltarix.Gui
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Start of the wizard: eltarix.Gui [archive.7z]; the exit code is the wizard's.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main( string[] args )
        {
            TraceSource trace = new TraceSource( "eltarix", SourceLevels.All );
            RestoreWindow window = new RestoreWindow( trace, args.Length > 0 ? args[0] : null );
            new Application().Run( window );
            return window.ExitCode;
        }
    }
}
