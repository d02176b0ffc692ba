/*
 * Finds the newest SqlServer.dll under stubs/SqlServer by climbing up from the test output folder,
 * starts it with dotnet on a free loopback port, and waits for its first output line before
 * exposing the server string. Disposing kills the process. The assembly attribute turns off
 * parallel test runs, so tests never use the process at the same time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace elbeRen.Tests
{
    /// <summary>Starts the SQL Server stand-in (stubs/SqlServer, built by run-tests.sh) on a free port.</summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        private readonly Process process;

        /// <summary>What a user types as server in the LogonForm.</summary>
        public readonly string Server;

        public SqlServerStandIn()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs toward the root; if the folder is never found, Parent becomes null and the
            // next check throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "SqlServer")))
                dir = dir.Parent;
            string dll = Directory.GetFiles(Path.Combine(dir.FullName, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The stand-in writes one line when it listens.
            if (process.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("The SQL Server stand-in did not start.");
            // Host and port separated by a comma, the form SqlClient accepts in a server name.
            Server = "localhost," + port;
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
