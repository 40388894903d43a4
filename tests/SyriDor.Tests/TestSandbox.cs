using System;
using System.Configuration;
using System.IO;
using SandboxStub;

namespace SyriDor.Tests
{
    /// <summary>
    /// The sandbox stand-in, started once in this process on the port and key of App.config, and the
    /// files the tests hand to it.
    /// </summary>
    static class TestSandbox
    {
        public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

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

        /// <summary>A new empty folder under the temp path.</summary>
        public static string newFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        public static SandboxServer Server
        {
            get { return server.Value; }
        }
    }
}
