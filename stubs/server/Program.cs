// Stand-in for the ElsaZa server: the console entry point (mono BelriLia.StandInServer.exe <port>).
using System;
using System.Threading;

namespace BelriLia.StandIn
{
    /// <summary>Starts the stand-in server on the port given as the first argument and serves until Enter.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: BelriLia.StandInServer.exe <port> [app.json]");
                return 2;
            }
            using (var server = new StandInServer(port, args.Length > 1 ? args[1] : null))
            {
                server.Start();
                Console.WriteLine("ElsaZa stand-in server listening on " + server.BaseUrl);
                Console.WriteLine("Press Enter to stop.");
                if (Console.In.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
