// Stand-in for SQL Server (not the real engine): starts the listener and prints every batch it receives.
// Usage: --port <port, 0 for a free one> --password <sa password> [--azure] [--database <name>]...
using System;
using System.Collections.Generic;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 0;
            string password = "";
            bool azure = false;
            var databases = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--password": password = args[++i]; break;
                    case "--azure": azure = true; break;
                    case "--database": databases.Add(args[++i]); break;
                    default: throw new ArgumentException($"Unknown argument: {args[i]}");
                }
            }

            var server = new StandInServer(port, password, azure, databases) { Log = Console.Out };
            Console.WriteLine($"SQL Server stand-in ({server.Edition}) listening on 127.0.0.1,{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
