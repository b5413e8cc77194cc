/*
 * Provides the shared server for the "server" collection. The constructor picks a free loopback
 * port and starts stubs/server.sh with a fresh temporary root and that port. It then publishes
 * both through the VALVIVEX_SERVER_ROOT and VALVIVEX_PG_PORT environment variables for the code
 * under test. Tests use WorkDir for archive paths, Altetro to run the program in its own process,
 * and Sql for single-value queries over Npgsql. Dispose stops the server and deletes the whole
 * root, work folder included.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using altetro;
using Npgsql;
using Xunit;

namespace tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/server.sh) on a free loopback port for the tests of the
    /// "server" collection, points the configuration stand-in at it, and stops it at the end.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Ais1 = "ais00000001000000000000000000000001";
        public const string Ais2 = "ais00000002000000000000000000000002";

        /// <summary>
        /// Resolved once per process by walking up from the test output folder to the folder that
        /// holds Program.sln.
        /// </summary>
        private static readonly string script = Path.Combine(findRepositoryRoot(), "stubs", "server.sh");

        public ServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "altetro-tests-" + Guid.NewGuid().ToString("N"));
            // Binding port 0 lets the OS choose a free port; the listener is stopped at once so
            // the server script can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            // run throws when bash exits nonzero, so a failed start aborts the fixture before the
            // environment variables are set.
            run("bash", script, "start", Root, Port);
            Environment.SetEnvironmentVariable("VALVIVEX_SERVER_ROOT", Root);
            Environment.SetEnvironmentVariable("VALVIVEX_PG_PORT", Port);
            WorkDir = Path.Combine(Root, "work");
            Directory.CreateDirectory(WorkDir);
        }

        public string Port { get; private set; }

        public string Root { get; private set; }

        public string WorkDir { get; private set; }

        /// <summary>
        /// Runs the altetro program as a user would; returns its exit code and what it printed.
        /// </summary>
        public (int ExitCode, string Output) Altetro(params string[] args)
        {
            // The program runs as dotnet altetro.dll from the test output folder, with the
            // caller's arguments after the dll path.
            string[] all = new string[args.Length + 1];
            all[0] = Path.Combine(AppContext.BaseDirectory, "altetro.dll");
            args.CopyTo(all, 1);
            return run("dotnet", all);
        }

        public string Archive(string name)
        {
            return Path.Combine(WorkDir, name);
        }

        public object Sql(string database, string sql)
        {
            // Opens a new connection for each query as user valvivex; ExecuteScalar gives the
            // first column of the first row, or null when there is no row.
            using (NpgsqlConnection connection = PostgresDatabaseCollection.Open(Port, "valvivex", database))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            run("bash", script, "stop", Root);
            Directory.Delete(Root, true);
        }

        private static (int, string) run(string program, params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program);
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            // Stdin is redirected and closed at once so a child that reads input sees end of file
            // instead of waiting.
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                process.StandardInput.Close();
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // fills up and blocks the child while the other is being drained.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Only the script calls are checked here; a dotnet run's exit code is returned for
                // the tests to assert.
                if (program == "bash" && process.ExitCode != 0)
                {
                    throw new InvalidOperationException(output + error.Result);
                }
                return (process.ExitCode, output + error.Result);
            }
        }

        private static string findRepositoryRoot()
        {
            string directory = AppContext.BaseDirectory;
            // Each pass moves one folder up until Program.sln is found.
            while (!File.Exists(Path.Combine(directory, "Program.sln")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            return directory;
        }
    }

    /// <summary>
    /// Ties the collection name to ServerFixture, so xUnit creates one server for every class
    /// marked [Collection("server")], runs those classes one at a time, and disposes the server
    /// after the last one.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
