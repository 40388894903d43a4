using System;
using System.Configuration;
using SandboxStub;

namespace SyriDor.Tests
{
    /// <summary>The sandbox stand-in, started once in this process on the port and key of App.config.</summary>
    static class TestSandbox
    {
        public static readonly string APIKey = ConfigurationManager.AppSettings["DortatecSandboxAPIKey"];

        private static readonly Lazy<SandboxServer> server = new Lazy<SandboxServer>(() =>
        {
            // The program makes its DortatecSandboxClient, which raises the per-host connection
            // limit, before any request; tests that ask the update feed first must not lower it.
            new DortatecSandboxClient();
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
