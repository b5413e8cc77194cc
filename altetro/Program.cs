/*
 * Entry point of the console tool. Main sends all Trace output to a console listener, parses the
 * arguments into an OperationConfig, writes the PostgreSQL password file and runs
 * ValvivexArchiver.Exec. The exit code shows where a run stopped: 0 for success, -1 for bad
 * arguments, -2 for any other parsing or validation error, and -3 for a failure during the run.
 * For any non-zero code the process waits for a line of input before exiting.
 */
using cgmserverlib;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace altetro
{
    internal class Program
    {
        public class ProgramArgumentException : Exception
        {
            public ProgramArgumentException(string message): base(message) { }
        }

        /// <summary>
        /// The switch is named program, after the lower-cased class name. Its default value 1 keeps
        /// the PatchPgPassConf trace lines on unless configuration overrides it.
        /// </summary>
        private static BooleanSwitch ssIntf = new BooleanSwitch(typeof(Program).Name.ToLowerInvariant(),
                    "Protokoluje rozhranni " + typeof(Program).ToString(), "1");

        /// <summary>
        /// Writes a one-line pgpass.conf for the local server into the user's roaming application
        /// data folder, creating the postgresql folder first when needed. It then traces the file's
        /// security descriptor in SDDL form. Any failure is only traced, so the run goes on without
        /// the file.
        /// </summary>
        public static void PatchPgPassConf()
        {
            Trace.WriteLineIf(Program.ssIntf.Enabled, string.Format("[{0}]|+PatchPgPassConf|{1}", Program.ssIntf.DisplayName, DateTime.Now.ToString("o")));

            try
            {
                string pgpassConf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"postgresql\pgpass.conf");
                Trace.WriteLineIf(Program.ssIntf.Enabled, string.Format("[{0}]|pgpassConf|{1}", Program.ssIntf.DisplayName, pgpassConf));
                string dir = Path.GetDirectoryName(pgpassConf);
                DirectoryInfo d = new DirectoryInfo(dir);
                if (!d.Exists) d.Create();

                // Replaces any existing content of the file.
                File.WriteAllText(pgpassConf, "127.0.0.1:12379:*:valvivex:PASSWORD_PLACEHOLDER");
                FileInfo f = new FileInfo(pgpassConf);
                FileSecurity sec = f.GetAccessControl();
                
                string ssd = sec.GetSecurityDescriptorSddlForm(AccessControlSections.All);

                Trace.WriteLineIf(Program.ssIntf.Enabled, string.Format("[{0}]|ssd|{1}", Program.ssIntf.DisplayName, ssd));
            }
            catch(Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            Trace.WriteLineIf(Program.ssIntf.Enabled, string.Format("[{0}]|-PatchPgPassConf|{1}", Program.ssIntf.DisplayName, DateTime.Now.ToString("o")));
        }

        private static int Main(string[] args)
        {
            int res = 0;
            // Added before parsing, so argument errors are printed on the console too.
            BackupTraceListener myListener = new BackupTraceListener(Console.Out, "altetro.console", false, true);
            Trace.Listeners.Add(myListener);

            OperationConfig la = null;
            try
            {
                la = OperationConfig.ParseCommandLineArgs(args);
            }
            catch (ProgramArgumentException e)
            {
                Trace.WriteLine(string.Format("Špatné parametry na příkazové řádce: {0}", e.Message));
                Trace.WriteLine("");
                Trace.WriteLine("Použití : altetro.exe e:\\valvivex\\altetro.7z [/o] [/d] [/v]");
                Trace.WriteLine("          /o  přepsat existující archiv");
                Trace.WriteLine("          /d  přidat do názvu archivu datum");
                Trace.WriteLine("          /v  podrobný výpis (včetně trasování a výstupu pg_dump)");
                Trace.WriteLine("          /parallel:N  max. počet souběžných úloh zálohy (1-16, výchozí 3; 1 = sekvenčně; obnova je vždy sekvenční)");
                res = -1;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                res = -2;
            }

            if (la != null && res == 0)
            {
                try
                {
                    // The /v flag is applied to the shared listener. The listener is also attached
                    // to the new source, which Exec receives with every level enabled, so the
                    // archiver's events reach the console.
                    myListener.Verbose = la.Verbose;   
                    TraceSource ts = new TraceSource(ValvivexArchiver.TRACE_SOURCE_NAME);
                    ts.Switch.Level = SourceLevels.All;
                    ts.Listeners.Add(myListener);
                    Program.PatchPgPassConf();
                    ValvivexArchiver.Exec(ts, CancellationToken.None, la);
                    // Only the manifest listing prints its success line here; for the other
                    // functions Exec's reporter writes the outcome.
                    if (la.Function == OperationConfig.BasicFunctionType.Manifest)
                    {
                        Trace.WriteLine (string.Format("*** HOTOVO {0} USPESNA ***", la.OperationName));
                    }                    
                }
                catch (Exception e)
                {
                    // The "altetro.reported" key in the exception's Data marks an error that has
                    // already been shown; without it the error and the failure banner are printed
                    // here.
                    if (!e.Data.Contains("altetro.reported"))
                    {//pokud nebyla naformatovana pres reporter - naformatuj sam
                        Trace.WriteLine(e.ToString());
                        Trace.WriteLine (string.Format("!!! HOTOVO {0} NEUSPESNA !!!", la.OperationName));
                    }

                    res = -3;
                }
                
            }

            // After any failure the console stays open until a line is entered; a successful run
            // exits at once.
            if (res != 0)
            {
                Console.WriteLine("Stiskni klavesu ...");
                Console.ReadLine();
            }
            return res;
        }
    }
}
