using System;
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
                Console.WriteLine($"Enrollment server stand-in on {server.BaseUrl}; region XML at {server.BaseUrl}/config/regions.xml. Ctrl+C stops it.");
                stop.Wait();
            }
            return 0;
        }
    }
}
