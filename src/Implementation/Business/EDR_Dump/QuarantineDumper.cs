using log4net;
using MalDump;
using SyriDor.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SyriDor.Implementation.Business.EDR_Dump
{
    /// <summary>
    /// The service's quarantine uploads: scans the antivirus quarantine now and then once a minute
    /// and uploads each quarantined file not uploaded before. The keys of the items seen are kept
    /// in a file, so a restarted service does not upload them again.
    /// </summary>
    public class QuarantineDumper : IStartStop
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(QuarantineDumper));

        // One key per line, as made by AntivirusParser.isUnseenQuarID.
        private static readonly string CacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SyriDor", "QuarantineCache.txt");

        private IDortatecSandboxClient Client;
        private AntivirusParser[] Parsers = { new WindowsDefenderParser() };
        private HashSet<string> QuarantineCache = new HashSet<string>();
        private ManualResetEvent Stopped = new ManualResetEvent(false);

        public QuarantineDumper(IDortatecSandboxClient Client)
        {
            this.Client = Client;

            // Loaded here so that every scan saves at least what the file held.
            try
            {
                if (File.Exists(CacheFile))
                {
                    QuarantineCache.UnionWith(File.ReadAllLines(CacheFile));
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to read the quarantine cache " + CacheFile, e);
            }
        }

        public void start()
        {
            Thread Scanner = new Thread(run);
            Scanner.IsBackground = true;
            Scanner.Start();
        }

        public void stop()
        {
            Stopped.Set();
        }

        private void run()
        {
            // The root of the system drive: C:\ on Windows, / under Mono.
            string Root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

            do
            {
                try
                {
                    scan(Root);
                }
                catch (Exception e)
                {
                    Logger.Error("Quarantine scan failed", e);
                }
            }
            while (!Stopped.WaitOne(TimeSpan.FromMinutes(1)));
        }

        /// <summary>
        /// One scan: uploads the unseen quarantined files under Root, then saves the cache.
        /// </summary>
        internal void scan(string Root)
        {
            foreach (AntivirusParser Parser in Parsers)
            {
                Parser.setQuarantineCache(QuarantineCache);

                foreach (QuarEntry Entry in Parser.Run(Root))
                {
                    Logger.Info("Upload quarantined file " + Entry.Path + " (" + Parser.Name + ", " + Entry.ThreatName + ")");

                    string Error;
                    if (Client.upload(new FileDetails(null, null, Entry.Path, Parser.Name, Entry.ThreatName, Entry.MalFile, Entry.Timestamp), true, null, out Error) == -1)
                    {
                        Logger.Error("Unable to upload quarantined file " + Entry.Path + ": " + Error);
                    }
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
            File.WriteAllLines(CacheFile, QuarantineCache);
        }
    }
}
