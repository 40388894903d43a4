using System;
using System.Configuration;
using System.Threading;
using SandboxStub;

namespace SyriDor.Tests
{
    /// <summary>The sandbox stand-in, started once in this process on the port and key of App.config.</summary>
    static class TestSandbox
    {
        public static readonly string APIKey = ConfigurationManager.AppSettings["DortatecSandboxAPIKey"];

        private static readonly Lazy<SandboxServer> server = new Lazy<SandboxServer>(() =>
        {
            // The stand-in's listener and the client's requests run on pool threads, which the test
            // host's own threads can leave too few of on a small machine.
            ThreadPool.SetMinThreads(16, 16);
            SandboxServer Server = new SandboxServer(new Uri(ConfigurationManager.AppSettings["DortatecSandboxURL"]).Port, APIKey, "1.0.0.0");
            Server.start();
            return Server;
        });

        public static SandboxServer Server
        {
            get { return server.Value; }
        }
    }
}
