// Stands in for the Dortatec sandbox server (REST API v2) and the SyriDor update feed, for local runs and tests.
using System;
using System.Threading;

namespace SandboxStub
{
    public class Program
    {
        // Usage: SandboxStub.exe [port] [apikey] [version]
        public static void Main(string[] args)
        {
            int Port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            string APIKey = args.Length > 1 ? args[1] : "local-stand-in-key";
            string Version = args.Length > 2 ? args[2] : "1.0.0.0";

            SandboxServer Server = new SandboxServer(Port, APIKey, Version);
            Server.start();
            Console.WriteLine("Sandbox stand-in listening on http://localhost:" + Port + "/ (update feed offers " + Version + ")");
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
