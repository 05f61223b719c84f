// Start of the enrollment server stand-in: serves the API on 127.0.0.1 at the port of the command
// line and, where port 443 can be taken, HTTPS for the connectivity check, until Ctrl+C.
using System;
using System.Net.Sockets;
using System.Threading;

namespace EnrollmentStandIn
{
    /// <summary>
    /// Runs the enrollment server stand-in on the port given on the command line (default 5199)
    /// until Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : EnrollmentServer.DefaultPort;
            using (var server = new EnrollmentServer())
            using (var stop = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                server.Start(port);
                try
                {
                    server.StartHttps();
                }
                catch (SocketException e)
                {
                    Console.WriteLine($"Port 443 could not be taken ({e.Message}): the connectivity check can't pass; the API is still served on {port}.");
                }
                Console.WriteLine($"Enrollment server stand-in on {server.BaseUrl}; region XML at {server.BaseUrl}/config/regions.xml. Ctrl+C stops it.");
                stop.Wait();
            }
            return 0;
        }
    }
}
