using System;

namespace SyriDor
{
    /// <summary>
    /// One file to submit: a dropped or piped file on disk (TmpFilePath), or a quarantined item
    /// held in memory (Content) with the antivirus details that go into the upload comments.
    /// </summary>
    public class FileDetails
    {
        public string TmpFilePath;
        public string Process;
        public string RealFilePath;
        public string AVParserName;
        public string ThreatName;
        public byte[] Content;
        public DateTime TimeStamp;

        public FileDetails(string TmpFilePath, string Process, string RealFilePath, string AVParserName, string ThreatName, byte[] Content, DateTime TimeStamp)
        {
            this.TmpFilePath = TmpFilePath;
            this.Process = Process;
            this.RealFilePath = RealFilePath;
            this.AVParserName = AVParserName;
            this.ThreatName = ThreatName;
            this.Content = Content;
            this.TimeStamp = TimeStamp;
        }
    }
}
