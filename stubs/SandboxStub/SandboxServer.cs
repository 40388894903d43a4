// Stands in for the Dortatec sandbox server (REST API v2) and the SyriDor update feed, for local runs and tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;

namespace SandboxStub
{
    public class Submission
    {
        public int Id;
        public string FileName;
        public byte[] Sample;
        public string Comments;
        public string Password;
        public DateTime Received;
    }

    public class SandboxServer
    {
        // A submission is "submitted" for its first SubmittedSeconds, "running" until RunningSeconds, then "finished".
        public const double SubmittedSeconds = 1;
        public const double RunningSeconds = 3;
        // The webid of a submission's analysis is its id plus this offset.
        private const int WebIdOffset = 1000;
        private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        public string Version;
        private int Port;
        private string APIKey;
        private HttpListener Listener;
        private Dictionary<int, Submission> Submissions = new Dictionary<int, Submission>();

        private class ApiError : Exception
        {
            public int Status;
            public ApiError(int Status, string Message) : base(Message) { this.Status = Status; }
        }

        public SandboxServer(int Port, string APIKey, string Version)
        {
            this.Port = Port;
            this.APIKey = APIKey;
            this.Version = Version;
        }

        public void start()
        {
            Listener = new HttpListener();
            Listener.Prefixes.Add("http://localhost:" + Port + "/");
            Listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void stop()
        {
            Listener.Close();
        }

        public Submission getSubmission(int SubmissionId)
        {
            lock (Submissions)
            {
                Submission Sub;
                return Submissions.TryGetValue(SubmissionId, out Sub) ? Sub : null;
            }
        }

        private void serve()
        {
            while (true)
            {
                HttpListenerContext Context;
                try
                {
                    Context = Listener.GetContext();
                }
                catch (Exception)
                {
                    return; // listener stopped
                }
                new Thread(() => handle(Context)) { IsBackground = true }.Start();
            }
        }

        private void handle(HttpListenerContext Context)
        {
            string Path = Context.Request.Url.AbsolutePath.TrimStart('/');
            string Call = Context.Request.HttpMethod + " " + Path;
            int Status = 200;
            byte[] Answer;
            try
            {
                MemoryStream Body = new MemoryStream();
                Context.Request.InputStream.CopyTo(Body);
                switch (Call)
                {
                    case "GET update.json":
                        log(Path + ": version " + Version);
                        Answer = json(new JObject { ["version"] = Version, ["download"] = "http://localhost:" + Port + "/SyriDorSetup.exe" });
                        break;
                    case "POST api/v2/submission/new":
                        Submission New = new Submission();
                        Answer = submit(parseMultipart(Context.Request.ContentType, Body.ToArray(), New), New);
                        break;
                    case "POST api/v2/submission/info":
                        Answer = info(parseForm(Body.ToArray()));
                        break;
                    case "POST api/v2/analysis/download":
                        Answer = download(parseForm(Body.ToArray()));
                        break;
                    default:
                        throw new ApiError(404, "Not found: " + Call);
                }
            }
            catch (Exception e)
            {
                Status = e is ApiError ? ((ApiError)e).Status : 500;
                Answer = json(new JObject { ["errors"] = new JArray(new JObject { ["message"] = e.Message }) });
                log(Path + ": HTTP " + Status + " " + e.Message);
            }
            try
            {
                Context.Response.StatusCode = Status;
                Context.Response.Close(Answer, false);
            }
            catch (Exception e)
            {
                log(Path + ": answer not sent: " + e.Message);
            }
        }

        private void checkKey(Dictionary<string, string> Fields)
        {
            if (field(Fields, "apikey") != APIKey)
            {
                throw new ApiError(403, "Invalid API key");
            }
        }

        private byte[] submit(Dictionary<string, string> Fields, Submission New)
        {
            checkKey(Fields);
            if (field(Fields, "accept-tac") != "1")
            {
                throw new ApiError(400, "accept-tac must be 1");
            }
            if (New.Sample == null)
            {
                throw new ApiError(400, "No sample given");
            }
            New.Comments = field(Fields, "comments");
            New.Password = field(Fields, "encrypt-with-password");
            New.Received = DateTime.UtcNow;
            lock (Submissions)
            {
                New.Id = Submissions.Count + 1;
                Submissions[New.Id] = New;
            }
            log("submission/new: id " + New.Id + ", file " + New.FileName + ", " + New.Sample.Length + " bytes, comments " + New.Comments);
            return json(new JObject { ["data"] = new JObject { ["submission_id"] = New.Id } });
        }

        private byte[] info(Dictionary<string, string> Fields)
        {
            checkKey(Fields);
            int Id;
            Submission Sub = int.TryParse(field(Fields, "submission_id"), out Id) ? getSubmission(Id) : null;
            if (Sub == null)
            {
                throw new ApiError(400, "Unknown submission_id");
            }
            string Status = status(Sub);
            JObject Analysis = new JObject();
            // An empty sample finishes without an analysis.
            if (Status == "finished" && Sub.Sample.Length > 0)
            {
                Analysis["webid"] = (Sub.Id + WebIdOffset).ToString();
            }
            log("submission/info: id " + Sub.Id + " " + Status);
            return json(new JObject { ["data"] = new JObject { ["status"] = Status, ["most_relevant_analysis"] = Analysis } });
        }

        private byte[] download(Dictionary<string, string> Fields)
        {
            checkKey(Fields);
            int WebId;
            Submission Sub = int.TryParse(field(Fields, "webid"), out WebId) ? getSubmission(WebId - WebIdOffset) : null;
            if (Sub == null || Sub.Sample.Length == 0 || status(Sub) != "finished")
            {
                throw new ApiError(400, "Unknown webid");
            }

            string Type = field(Fields, "type");
            string Verdict = verdict(Sub.Sample);
            byte[] Report;
            if (Type == "irxml")
            {
                Report = Encoding.UTF8.GetBytes(string.Format("<analysis><detection><malicious>{0}</malicious>"
                    + "<suspicious>{1}</suspicious><clean>{2}</clean><unknown>false</unknown></detection>"
                    + "<confidence><expertadviceneeded>{1}</expertadviceneeded></confidence></analysis>",
                    xmlBoolean(Verdict == "malicious"), xmlBoolean(Verdict == "suspicious"), xmlBoolean(Verdict == "clean")));
            }
            else if (Type == "html" || Type == "lighthtml" || Type == "executive")
            {
                Report = Encoding.UTF8.GetBytes(string.Format("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body><h1>Analysis {0} ({1})</h1>"
                    + "<p>File: {2}</p><p>Verdict: {3}</p><p>Comments: {4}</p></body></html>",
                    WebId, Type, WebUtility.HtmlEncode(Sub.FileName), Verdict, WebUtility.HtmlEncode(Sub.Comments)));
            }
            else if (Type == "pdf")
            {
                List<string> Lines = new List<string> { "Analysis " + WebId, "File: " + Sub.FileName, "Verdict: " + Verdict, "Comments:" };
                foreach (Match Chunk in Regex.Matches(Regex.Replace(Sub.Comments ?? "", "\\s", " "), ".{1,90}"))
                {
                    Lines.Add(Chunk.Value);
                }
                Report = pdf(Lines);
            }
            else
            {
                throw new ApiError(400, "Unknown report type: " + Type);
            }

            log("analysis/download: webid " + WebId + " (id " + Sub.Id + ") " + Type + (Sub.Password != null ? " in encrypted zip" : ""));
            return Sub.Password == null ? Report : zip(Report, "report." + (Type == "irxml" ? "xml" : Type == "pdf" ? "pdf" : "html"), Sub.Password);
        }

        private static string status(Submission Sub)
        {
            double Age = (DateTime.UtcNow - Sub.Received).TotalSeconds;
            return Age < SubmittedSeconds ? "submitted" : Age < RunningSeconds ? "running" : "finished";
        }

        private static string verdict(byte[] Sample)
        {
            if (Latin1.GetString(Sample).Contains(Eicar))
            {
                return "malicious";
            }
            return Sample.Length >= 2 && Sample[0] == 'M' && Sample[1] == 'Z' ? "suspicious" : "clean";
        }

        // One page of text lines; all text is latin1, so string lengths are byte offsets.
        private static byte[] pdf(List<string> Lines)
        {
            StringBuilder Text = new StringBuilder("BT /F1 10 Tf 50 800 Td 14 TL");
            foreach (string Line in Lines)
            {
                string Safe = Latin1.GetString(Latin1.GetBytes(Line));
                Text.Append(" (" + Safe.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
            }
            Text.Append(" ET");
            string[] Objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> /Contents 4 0 R >>",
                "<< /Length " + Text.Length + " >>\nstream\n" + Text + "\nendstream"
            };
            StringBuilder Pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder Xref = new StringBuilder("xref\n0 5\n0000000000 65535 f \n");
            for (int i = 0; i < Objects.Length; i++)
            {
                Xref.Append(Pdf.Length.ToString("D10") + " 00000 n \n");
                Pdf.Append((i + 1) + " 0 obj\n" + Objects[i] + "\nendobj\n");
            }
            int XrefAt = Pdf.Length;
            Pdf.Append(Xref).Append("trailer\n<< /Size 5 /Root 1 0 R >>\nstartxref\n" + XrefAt + "\n%%EOF\n");
            return Latin1.GetBytes(Pdf.ToString());
        }

        private static byte[] zip(byte[] Content, string Name, string Password)
        {
            MemoryStream Output = new MemoryStream();
            using (ZipOutputStream Zip = new ZipOutputStream(Output))
            {
                Zip.Password = Password;
                Zip.PutNextEntry(new ZipEntry(Name) { DateTime = DateTime.Now, Size = Content.Length });
                Zip.Write(Content, 0, Content.Length);
            }
            return Output.ToArray();
        }

        // As getPostStream writes it: parts start with a newline and "--boundary", lines end with
        // Environment.NewLine ("\r\n" or "\n"). Parsed as latin1 so string offsets are byte offsets.
        private static Dictionary<string, string> parseMultipart(string RequestType, byte[] Body, Submission Sub)
        {
            Dictionary<string, string> Fields = new Dictionary<string, string>();
            string Delimiter = "--" + Regex.Match(RequestType ?? "", "boundary=\"?([^\";]*)").Groups[1].Value.Trim();
            string Text = Latin1.GetString(Body);
            int First = Text.IndexOf(Delimiter);
            if (Delimiter == "--" || First < 0)
            {
                throw new ApiError(400, "Expected multipart/form-data with a boundary");
            }
            string NL = string.CompareOrdinal(Text, First + Delimiter.Length, "\r\n", 0, 2) == 0 ? "\r\n" : "\n";
            string[] Parts = (NL + Text).Split(new[] { NL + Delimiter }, StringSplitOptions.None);
            for (int i = 1; i < Parts.Length && !Parts[i].StartsWith("--"); i++)
            {
                int HeaderEnd = Parts[i].IndexOf(NL + NL);
                if (HeaderEnd < 0)
                {
                    continue;
                }
                string Headers = Parts[i].Substring(0, HeaderEnd);
                string Content = Parts[i].Substring(HeaderEnd + 2 * NL.Length);
                string Name = Regex.Match(Headers, ";\\s*name=\"([^\"]*)\"").Groups[1].Value;
                Match FileName = Regex.Match(Headers, "filename=\"([^\"]*)\"");
                if (Name == "sample" && FileName.Success)
                {
                    // The client sends the full local path; keep the file name.
                    Sub.FileName = Encoding.UTF8.GetString(Latin1.GetBytes(Regex.Replace(FileName.Groups[1].Value, ".*[/\\\\]", "")));
                    Sub.Sample = Latin1.GetBytes(Content);
                }
                else
                {
                    Fields[Name] = Encoding.UTF8.GetString(Latin1.GetBytes(Content));
                }
            }
            return Fields;
        }

        private static Dictionary<string, string> parseForm(byte[] Body)
        {
            Dictionary<string, string> Fields = new Dictionary<string, string>();
            foreach (Match Pair in Regex.Matches(Encoding.UTF8.GetString(Body), "([^&=]+)=([^&]*)"))
            {
                Fields[WebUtility.UrlDecode(Pair.Groups[1].Value)] = WebUtility.UrlDecode(Pair.Groups[2].Value);
            }
            return Fields;
        }

        private static string field(Dictionary<string, string> Fields, string Name)
        {
            string Value;
            return Fields.TryGetValue(Name, out Value) && Value != "" ? Value : null;
        }

        private static string xmlBoolean(bool Value)
        {
            return Value ? "true" : "false";
        }

        private static byte[] json(JObject Answer)
        {
            return Encoding.UTF8.GetBytes(Answer.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static void log(string Line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + Line);
            Console.Out.Flush();
        }
    }
}
