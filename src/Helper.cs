using System;
using System.IO;
using System.Management;
using ICSharpCode.SharpZipLib.Zip;

namespace SyriDor
{
    public static class Helper
    {
        /// <summary>The translated label of a verdict, from the "Detection" entries of translation.xml.</summary>
        public static string ReplaceDetectionWithLabel(DortatecSandboxClient.DetectionStatus Status)
        {
            return Translater.getText("Detection" + Status);
        }

        public static string GetTemporaryDirectory()
        {
            string TempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(TempDirectory);
            return TempDirectory;
        }

        /// <summary>Unpacks a password-protected zip; a wrong password throws.</summary>
        public static void ExtractZipFile(string ZipFile, string Password, string OutFolder)
        {
            FastZip Zip = new FastZip();
            Zip.Password = Password;
            Zip.ExtractZip(ZipFile, OutFolder, null);
        }

        /// <summary>Unpacks the report zip into a new temporary folder and returns the report's path.</summary>
        public static string GetReportFromEncryptedZip(string ZipFile, string Password)
        {
            string OutFolder = GetTemporaryDirectory();
            ExtractZipFile(ZipFile, Password, OutFolder);
            return Directory.GetFiles(OutFolder)[0];
        }

        /// <summary>The user logged on at the console, without its domain (Windows only).</summary>
        public static string getUserName()
        {
            using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
            {
                foreach (ManagementObject ComputerSystem in Searcher.Get())
                {
                    string UserName = (string)ComputerSystem["UserName"];
                    return UserName.Substring(UserName.LastIndexOf('\\') + 1);
                }
            }
            return "";
        }
    }
}
