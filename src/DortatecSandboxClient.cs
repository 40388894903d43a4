/*
 * Submits file samples to a remote sandbox's v2 HTTP API, polls each submission's state, and
 * fetches reports either to open them or to derive a detection verdict. The constructor reads the
 * base URL, API key, timeout and analysis system from app settings, and the requests built here
 * take their endpoint and key from those fields. upload builds the whole multipart body in memory
 * through getPostStream, with JSON metadata from buildComments, and returns the submission id.
 * getStatus turns that id into a state and, once finished, the analysis web id, which
 * downloadReport, downloadAndShowReport and getDetection then use. Failed requests are turned into
 * short messages by handleError, which reads the server body through getWebError.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using SyriDor.Framework;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Reflection;
using System.Globalization;

namespace SyriDor
{
    public class DortatecSandboxClient : IDortatecSandboxClient
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DortatecSandboxClient));

        /// <summary>
        /// Always ends in "/api/v2/", so endpoint names such as "submission/new" are appended
        /// directly.
        /// </summary>
        private string API;
        private string APIKey;
        private string AnalysisSystem;
        /// <summary>
        /// Milliseconds, used by upload and getStatus; downloadReport uses its own fixed 15000 ms
        /// instead.
        /// </summary>
        private int DefaultTimeout;

        /// <summary>
        /// DortatecSandboxURL and DefaultTimeout must be present: a missing URL fails at EndsWith
        /// and a missing or non-numeric timeout fails in int.Parse, so the client cannot be
        /// constructed.
        /// </summary>
        public DortatecSandboxClient()
        {
            string dortatecUrl = ConfigurationManager.AppSettings["DortatecSandboxURL"];
            if (!dortatecUrl.EndsWith("/"))
            {
                dortatecUrl += "/";
            }
            API = dortatecUrl + "api/v2/";
            APIKey = ConfigurationManager.AppSettings["DortatecSandboxAPIKey"];
            DefaultTimeout = int.Parse(ConfigurationManager.AppSettings["DefaultTimeout"]);
            AnalysisSystem = ConfigurationManager.AppSettings["AnalysisSystem"];
            // These ServicePointManager settings are process-wide, so they also apply to every
            // other HTTP request in the application; assigning Tls12 replaces the allowed protocol
            // set rather than adding to it.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 9999;
        }

        /// <summary>
        /// Posts the web id and report type as a form and streams the response body straight into
        /// TmpFileName; Error stays empty on success and holds a handleError message on any
        /// failure.
        /// </summary>
        public void downloadReport(int WebID, string ReportType, string TmpFileName, out string Error)
        {
            Error = "";

            try
            {
                Logger.Info("Download report WebId " + WebID + " Type " + ReportType + " to path: " + TmpFileName);
                WebRequest WebRequest = WebRequest.Create(API + "analysis/download");

                WebRequest.Method = "POST";
                WebRequest.Timeout = 15000;
                WebRequest.ContentType = "application/x-www-form-urlencoded";

                // Values are joined as they are, without URL encoding.
                string FormData = "apikey=" + APIKey + "&webid=" + Convert.ToString(WebID) + "&type=" + ReportType;
                byte[] Encoded = new ASCIIEncoding().GetBytes(FormData);
                Stream Stream = WebRequest.GetRequestStream();

                Stream.Write(Encoded, 0, Encoded.Length);
                Stream.Flush();
                Stream.Close();

                // File.Create runs before GetResponse, so a request that fails still leaves an
                // empty or truncated file at TmpFileName.
                using (Stream OutputStream = File.Create(TmpFileName))
                using (WebResponse Response = WebRequest.GetResponse())
                {
                    Response.GetResponseStream().CopyTo(OutputStream);
                }

            }
            catch (Exception e)
            {
                Error = handleError(e);
            }
        }

        /// <summary>
        /// Prefers the server's error body: if it parses as JSON the first errors[].message is
        /// returned, e.g. {"errors":[{"message":"x"}]} gives "x"; if parsing fails the raw body is
        /// returned. Without a body it falls back to matching the exception text.
        /// </summary>
        private string handleError(Exception e)
        {
            string msg = getWebError(e);
            if (!String.IsNullOrEmpty(msg))
            {
                Logger.Error("API answer: " + msg);
                try
                {
                    msg = (string)JObject.Parse(msg)["errors"][0]["message"];
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                return msg;
            }
            // These substrings match the exception messages for a failed DNS lookup and a request
            // timeout.
            if (e.Message.Contains("could not be resolved") || e.Message.Contains("The operation has timed out"))
            {
                return "Unable to connect to the Internet";
            }
        
            return "Unknown error";
        }

        /// <summary>
        /// Returns the submission id, or -1. -1 comes with a set Error when the request fails, but
        /// with an empty Error when the answer lacks or mis-formats submission_id.
        /// </summary>
        public int upload(FileDetails PathAndProc, bool AutoUpload, string EncryptionKey, out string Error)
        {
            Logger.Info("Submit file: " + PathAndProc.TmpFilePath + " " + API + "submission/new");

            Error = "";
            try
            {
                //Preparing the webrequest
                WebRequest WebRequest;
                WebRequest = WebRequest.Create(API + "submission/new");
                // The boundary is the current tick count in hex, so it differs between uploads and
                // is unlikely to occur inside the sample bytes.
                string Boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

                WebRequest.Method = "POST";
                WebRequest.Timeout = DefaultTimeout;
                WebRequest.ContentType = "multipart/form-data; boundary=" + Boundary;
                ((HttpWebRequest)WebRequest).UserAgent = "SyriDor";

                //Preparing the postdata
                NameValueCollection FormData = new NameValueCollection();

                FormData["apikey"] = APIKey;
                // Internet access, hybrid code analysis and acceptance of the terms are requested
                // on every submission.
                FormData["internet-access"] = "1";
                FormData["hybrid-code-analysis"] = "1";
                FormData["accept-tac"] = "1";
                if (!String.IsNullOrEmpty(EncryptionKey))
                {
                    Logger.Info("Encryption key set");
                    FormData["encrypt-with-password"] = EncryptionKey;
                }

                // Manual uploads ask for an e-mail notification; automatic uploads without a
                // password allow a cached report; automatic uploads with a password set neither
                // flag.
                if (!AutoUpload)
                {
                    FormData["email-notification"] = "1";
                }
                else if (String.IsNullOrEmpty(EncryptionKey))
                {
                    FormData["report-cache"] = "1";
                }



                // Only one analysis system is requested, always at index 0.
                FormData["systems[0]"] = this.AnalysisSystem;

                // Metadata about the client, user, machine and sample travels as a JSON string in
                // the comments field.
                FormData["comments"] = buildComments(PathAndProc);
                Logger.Debug("Submission comment: " + FormData["comments"]);

                //Preparing the webrequest part
                System.IO.Stream FormDataStream = getPostStream(PathAndProc, FormData, Boundary);


                // ContentLength must be set before GetRequestStream is opened, which is why the
                // whole body is buffered in memory first.
                WebRequest.ContentLength = FormDataStream.Length;
                Stream Stream = WebRequest.GetRequestStream();

                // Writing left the memory stream at its end; without this reset the first Read
                // returns 0 and an empty body is sent.
                FormDataStream.Position = 0;
                byte[] Buffer = new byte[1024];
                int BytesRead = 0;

                while ((BytesRead = FormDataStream.Read(Buffer, 0, Buffer.Length)) != 0)
                {
                    Stream.Write(Buffer, 0, BytesRead);
                }

                FormDataStream.Close();
                Stream.Close();

                string Answer;
                using (WebResponse Response = WebRequest.GetResponse())
                {
                    Answer = new StreamReader(Response.GetResponseStream()).ReadToEnd();
                }

                Logger.Info("Submission answer " + Answer);

                // A cheap substring check avoids parsing answers that cannot contain an id; a
                // parse failure is only logged and leads to -1.
                if (Answer.Contains("submission_id"))
                {
                    try
                    {
                        dynamic jObject = JObject.Parse(Answer);
                        return (int)(jObject["data"]["submission_id"]);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Unable to parse answer", e);
                    }
                }
            }
            catch (Exception e)
            {
                Error = handleError(e);
            }

            return -1;
        }

        /// <summary>
        /// Report type mapping: "" becomes "pdf"; "executive", "html" and "lighthtml" are saved as
        /// .html; any other type keeps the .pdf extension. Returns false when the download or
        /// opening fails.
        /// </summary>
        public bool downloadAndShowReport(int WebId, string ReportType, string EncryptionKey)
        {
            string ext = "pdf";
            if (ReportType == "")
            {
                ReportType = "pdf";
            } else if (ReportType == "executive" || ReportType == "html" || ReportType == "lighthtml")
            {
                ext = "html";
            }

            // GetTempFileName creates an empty .tmp file. Appending the extension yields a new
            // path so the shell picks the right viewer; with a password the download is a zip kept
            // under the .tmp name and handed to Helper.
            string TempReport = Path.GetTempFileName();
            if (String.IsNullOrEmpty(EncryptionKey))
            {
                TempReport = TempReport + "." + ext;
            }

            // Only the success path sets the cursor back to Cursors.Default.
            Cursor.Current = Cursors.WaitCursor;

            string Error = "";

            try
            {
                downloadReport(WebId, ReportType, TempReport, out Error);
                if (!String.IsNullOrEmpty(Error))
                {
                    return false;
                }

                if (!String.IsNullOrEmpty(EncryptionKey))
                {
                    //Retrieve report from encrypted zip
                    TempReport = Helper.GetReportFromEncryptedZip(TempReport, EncryptionKey);
                }

                Logger.Info("Opening the file " + TempReport + " in the associated app");
                // Process.Start with a file path opens it in the application associated with its
                // extension.
                Process.Start(TempReport);
            }
            catch (Exception e)
            {
                Logger.Error("Unable to download & open " + ReportType + " report: " + WebId + " " + TempReport + " " + Error, e);
                return false;
            }

            Cursor.Current = Cursors.Default;

            return true;
        }

        /// <summary>
        /// Returns the HTTP response body carried by a WebException, or "" for other exceptions or
        /// when the body cannot be read, for instance when the exception has no response.
        /// </summary>
        private string getWebError(Exception e)
        {
            if (e is WebException)
            {
                try
                {
                    using (var stream = ((WebException)e).Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (Exception e2)
                {
                    Logger.Debug("getWebError failed: " + e2);
                }
            }
            Logger.Debug("Not a WebException: " + e);
            return "";
        }

        /// <summary>
        /// Collects client version, user, OS, UI language, a hashed MAC, the sample path and
        /// optional process and quarantine data into JSON. Any exception while gathering them
        /// yields a fixed error JSON, so upload never fails here.
        /// </summary>
        private string buildComments(FileDetails PathAndProc)
        {
            Dictionary<string, string> Comments = new Dictionary<string, string>();

            string CommentsJSON = null;

            try
            {
                //Version information
                FileVersionInfo VersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                Comments.Add("Version", VersionInfo.FileVersion);

                //User information
                if (Environment.UserName == "SYSTEM")
                {
                    Comments.Add("User", Helper.getUserName());
                }
                else
                {
                    Comments.Add("User", Environment.UserName);
                }
                Comments.Add("OS", Environment.OSVersion.ToString());
                Comments.Add("Language", CultureInfo.InstalledUICulture.Name);

                //MachineInfo
                string Mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up).Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();
                using (SHA512 Sha512 = System.Security.Cryptography.SHA512.Create())
                {
                    // Only a SHA-512 of the MAC text is sent: 64 bytes, which is 88 characters in
                    // Base64.
                    byte[] hashSHA512 = Sha512.ComputeHash(Encoding.UTF8.GetBytes(Mac));
                    Comments.Add("MAC address", Convert.ToBase64String(hashSHA512));
                }

                //Add path, process and engine
                Comments.Add("File path", PathAndProc.RealFilePath);
                // Process and the quarantine keys are added only when present, so the JSON holds a
                // variable set of keys.
                if (PathAndProc.Process != null)
                {
                    Comments.Add("Process", PathAndProc.Process);
                }

                //QuarantineInformation
                if (PathAndProc.AVParserName != null)
                {
                    Comments.Add("AVName", PathAndProc.AVParserName);
                    Comments.Add("ThreatName", PathAndProc.ThreatName);
                    // DateTime.ToString uses the current culture, so the timestamp format depends
                    // on the machine's settings.
                    Comments.Add("Timestamp", PathAndProc.TimeStamp.ToString());
                    Comments.Add("QuarantineUpload", "true");
                }

                var ser = new JavaScriptSerializer();
                CommentsJSON = ser.Serialize(Comments);
            }
            catch (Exception e)
            {
                Logger.Error("Could not build comments: ", e);
                CommentsJSON = "{\"error\": \"Could not build comments string\" }";
            }
            // The comment always starts with "SyriDor: ", followed by the JSON or the error
            // placeholder.
            return "SyriDor: " + CommentsJSON;
        }

        /// <summary>
        /// Writes ASCII form data to the request and returns the whole response body as text;
        /// errors propagate to the caller.
        /// </summary>
        private string postRequest(WebRequest WebRequest, string FormData)
        {
            byte[] DataInBytes = new ASCIIEncoding().GetBytes(FormData);
            Stream RequestStream = WebRequest.GetRequestStream();

            RequestStream.Write(DataInBytes, 0, DataInBytes.Length);
            RequestStream.Flush();
            RequestStream.Close();

            return new StreamReader(WebRequest.GetResponse().GetResponseStream()).ReadToEnd();
        }

        /// <summary>
        /// getStatus produces Running, Submitted, Finished, Error and CommunicationError.
        /// </summary>
        public enum AnalysisStatus
        {
            Running, Submitted, CommunicationError, UnknownAnalysis, Finished, Error
        };

        /// <summary>
        /// Returns the state with a web id that is -1 unless the submission finished with an
        /// analysis. Exceptions give Error plus a message; a status missing from the three known
        /// values gives CommunicationError with an empty Error.
        /// </summary>
        public Tuple<AnalysisStatus, int> getStatus(int SubmissionId, out string Error)
        {
            Error = "";

            try
            {
                Logger.Debug("Try to get result for submission with id: " + SubmissionId);

                WebRequest WebRequest = WebRequest.Create(API + "submission/info");

                WebRequest.Method = "POST";
                WebRequest.Timeout = DefaultTimeout;
                WebRequest.ContentType = "application/x-www-form-urlencoded";

                string FormData = "apikey=" + APIKey + "&submission_id=" + Convert.ToString(SubmissionId);
                byte[] Encoded = new ASCIIEncoding().GetBytes(FormData);
                Stream Stream = WebRequest.GetRequestStream();

                Stream.Write(Encoded, 0, Encoded.Length);
                Stream.Flush();
                Stream.Close();

                string Answer;
                using (WebResponse Response = WebRequest.GetResponse())
                {
                    Answer = new StreamReader(Response.GetResponseStream()).ReadToEnd();
                }

                Logger.Debug("Answer " + Answer);

                JObject jObject = JObject.Parse(Answer);

                String Status = (string)jObject["data"]["status"];

                // A status of one character or less, or one other than finished, running or
                // submitted, falls through to CommunicationError; a missing status throws here and
                // ends in Error.
                if (Status.Length > 1)
                {
                    if (Status.Equals("finished"))
                    {
                        // HasValues is false for an empty most_relevant_analysis, meaning the
                        // submission finished without any analysis being run.
                        if (!jObject["data"]["most_relevant_analysis"].HasValues)
                        {
                            Logger.Info("No analysis was run for this submission");
                            return new Tuple<AnalysisStatus, int>(AnalysisStatus.Finished, -1);
                        } else
                        {
                            // The web id is read as a string and parsed, e.g. "123456" becomes
                            // 123456; a non-numeric value throws and is reported as Error.
                            string WebId = (string)jObject["data"]["most_relevant_analysis"]["webid"];
                            return new Tuple<AnalysisStatus, int>(AnalysisStatus.Finished, int.Parse(WebId));
                        }
                    }
                    else if (Status.Equals("running")) return new Tuple<AnalysisStatus, int>(AnalysisStatus.Running, -1);
                    else if (Status.Equals("submitted")) return new Tuple<AnalysisStatus, int>(AnalysisStatus.Submitted, -1);
                }
            }
            catch (Exception e)
            {
                Error = handleError(e);
                return new Tuple<AnalysisStatus, int>(AnalysisStatus.Error, -1);
            }

            return new Tuple<AnalysisStatus, int>(AnalysisStatus.CommunicationError, -1);
        }

        /// <summary>
        /// getDetection produces Unknown, Clean, Suspicious, SuspiciousExpert and Malicious.
        /// </summary>
        public enum DetectionStatus
        {
            CommunicationError, Unknown, Clean, CleanExpert, Suspicious, SuspiciousExpert, Malicious
        };

        /// <summary>
        /// Downloads the "irxml" report for the web id, decrypts it if a password is given, and
        /// maps flags in the XML to a verdict. Unknown covers download failure, an unexpected zip
        /// content and an unreadable report, told apart by Error.
        /// </summary>
        public DetectionStatus getDetection(int WebId, out string Error, string EncryptionKey)
        {
            Error = "";

            // GetTempFileName already creates the file, so File.Exists is true even before the
            // download runs.
            string TmpFile = Path.GetTempFileName();
            downloadReport(WebId, "irxml", TmpFile, out Error);

            // A failed download keeps its own error instead of a corrupt-report one.
            if (!File.Exists(TmpFile) || !String.IsNullOrEmpty(Error))
            {
                return DetectionStatus.Unknown;
            }

            if (!String.IsNullOrEmpty(EncryptionKey))
            {
                //Decrypt the irxml
                string tempFolder = Helper.GetTemporaryDirectory();
                Helper.ExtractZipFile(TmpFile, EncryptionKey, tempFolder);
                File.Delete(TmpFile);

                string[] files = Directory.GetFiles(tempFolder);
                // The password-protected zip must hold exactly one file, the report; on any other
                // count the extracted folder is left on disk.
                if (files.Length == 0 || files.Length > 1)
                {
                    Logger.Error("Expected number of files in zip is 1, but it is " + files.Length);
                    return DetectionStatus.Unknown;
                }
                TmpFile = files[0];
            }


            try
            {
                XmlDocument Document = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the report are not
                // fetched.
                Document.XmlResolver = null;
                Document.Load(TmpFile);
                // The temp file, and the folder an encrypted report was unpacked to, are deleted
                // right after loading; an exception before this point leaves them on disk.
                File.Delete(TmpFile);
                if (!String.IsNullOrEmpty(EncryptionKey))
                {
                    // Directory.Delete is not recursive; it succeeds only because the single
                    // extracted file was just deleted.
                    Directory.Delete(Path.GetDirectoryName(TmpFile));
                }

                XmlElement XmlRoot = Document.DocumentElement;

                // Flags are checked in priority order malicious, suspicious, unknown, then clean.
                // Example: malicious "false", suspicious "true" and expertadviceneeded "true"
                // gives SuspiciousExpert. Text other than exactly "true" counts as unset.
                if (XmlRoot.SelectSingleNode("/analysis/detection/malicious[text()='true']") != null)
                {
                    return DetectionStatus.Malicious;
                }
                else if (XmlRoot.SelectSingleNode("/analysis/detection/suspicious[text()='true']") != null)
                {
                    if (XmlRoot.SelectSingleNode("/analysis/confidence/expertadviceneeded[text()='true']") != null)
                    {
                        return DetectionStatus.SuspiciousExpert;
                    }

                    return DetectionStatus.Suspicious;
                }
                else if (XmlRoot.SelectSingleNode("/analysis/detection/unknown[text()='true']") != null)
                {
                    return DetectionStatus.Unknown;
                }
                else
                {
                    // Reached when no flag is "true", including reports whose detection element is
                    // empty or absent.
                    return DetectionStatus.Clean;
                }
            }
            catch (Exception ex)
            {
                Error = "Corrupt or invalid report";
                Logger.Error(Error, ex);
                return DetectionStatus.Unknown;
            }
        }

        /// <summary>
        /// Builds the multipart body in memory: one part per form field in insertion order, then
        /// the sample part, then the closing boundary. The stream is returned positioned at its
        /// end.
        /// </summary>
        private Stream getPostStream(FileDetails details, NameValueCollection formData, string boundary)
        {
            Stream formDataStream = new MemoryStream();

            //1. Write add the form data
            string formItemTemplate = Environment.NewLine + "--" + boundary + Environment.NewLine
                            + "Content-Disposition: form-data; name=\"{0}\";" + Environment.NewLine + Environment.NewLine
                            + "{1}";
            // Every part starts with a newline and "--boundary", so the body begins with a newline
            // before the first delimiter.
            foreach (string key in formData.Keys)
            {
                byte[] formItemBytes = System.Text.Encoding.UTF8.GetBytes(string.Format(formItemTemplate, key, formData[key]));
                formDataStream.Write(formItemBytes, 0, formItemBytes.Length);
            }

            //2. Add the file
            string headerTemplate = Environment.NewLine + "--" + boundary + Environment.NewLine
                                + "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\""
                                 + Environment.NewLine + "Content-Type: application/octet-stream; "
                                 + Environment.NewLine + Environment.NewLine;

            // The file on disk at TmpFilePath wins over in-memory Content; Content uses
            // RealFilePath only for the filename. With neither, only the fields and trailer are
            // sent. The filename is the full local path.
            if (details.TmpFilePath != null)
            {
                FileInfo FileInfo = new FileInfo(details.TmpFilePath);

                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(string.Format(headerTemplate, "sample", FileInfo.FullName));

                formDataStream.Write(headerbytes, 0, headerbytes.Length);

                FileStream fileInput = FileInfo.OpenRead();
                byte[] bufferfile = new byte[1024];
                int bytesRead = 0;
                while ((bytesRead = fileInput.Read(bufferfile, 0, bufferfile.Length)) != 0)
                {
                    formDataStream.Write(bufferfile, 0, bytesRead);
                }
                fileInput.Close();
            } else if (details.Content != null)
            {
                FileInfo FileInfo = new FileInfo(details.RealFilePath);
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(string.Format(headerTemplate, "sample", FileInfo.FullName));
                formDataStream.Write(headerbytes, 0, headerbytes.Length);
                formDataStream.Write(details.Content, 0, details.Content.Length);
            }

            //3. Add request trailer
            byte[] TrailerBuffer = System.Text.Encoding.UTF8.GetBytes(Environment.NewLine + "--" + boundary + "--");
            formDataStream.Write(TrailerBuffer, 0, TrailerBuffer.Length);

            return formDataStream;
        }




    }
}
