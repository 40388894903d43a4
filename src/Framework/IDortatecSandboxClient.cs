/*
 * Declares the sandbox client operations: uploading a file, polling a submission's status, reading
 * its detection, and downloading or showing a report. Most of them report failure through an out
 * error string.
 */
using System;
using log4net;
using Newtonsoft.Json.Linq;

namespace SyriDor.Framework
{
    public interface IDortatecSandboxClient
    {
        void downloadReport(int WebID, string ReportType, string TmpFileName,out string Error);
        int upload(FileDetails PathAndProc, bool AutoUpload, String EncryptionKey, out string Error);
        Tuple<DortatecSandboxClient.AnalysisStatus, int> getStatus(int SubmissionId, out string Error);
        Boolean downloadAndShowReport(int WebId, string ReportType, String EncryptionKey);
        DortatecSandboxClient.DetectionStatus getDetection(int WebId, out string Error, String EncryptionKey);
    }
}
