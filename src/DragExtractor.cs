using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SyriDor
{
    /// <summary>Turns what was dropped on the drop bar into the files to upload.</summary>
    public static class DragExtractor
    {
        // FILEGROUPDESCRIPTORA: a UInt32 count, then the FILEDESCRIPTORA records with the ANSI file
        // name at offset 72.
        private const int DescriptorOffset = 4;
        private const int FileNameOffset = 72;
        private const int FileNameLength = 260;

        public static List<FileDetails> extract(DragEventArgs e)
        {
            List<FileDetails> Files = new List<FileDetails>();

            if (e.Data.GetDataPresent("FileDrop"))
            {
                foreach (string FilePath in (string[])e.Data.GetData("FileDrop"))
                {
                    // Dropped folders are not uploaded.
                    if (File.Exists(FilePath))
                    {
                        Files.Add(new FileDetails(FilePath, null, FilePath, null, null, null, DateTime.Now));
                    }
                }
            }
            else if (e.Data.GetDataPresent("FileGroupDescriptor"))
            {
                // A mail attachment: the name comes from the descriptor, the bytes from
                // "FileContents", which IDataObject hands over for the first file only.
                MemoryStream Descriptor = (MemoryStream)e.Data.GetData("FileGroupDescriptor");
                string FileName = Encoding.Default.GetString(Descriptor.ToArray(), DescriptorOffset + FileNameOffset, FileNameLength).Split('\0')[0];
                MemoryStream Contents = (MemoryStream)e.Data.GetData("FileContents");

                string TmpFilePath = Path.Combine(Helper.GetTemporaryDirectory(), FileName);
                File.WriteAllBytes(TmpFilePath, Contents.ToArray());
                Files.Add(new FileDetails(TmpFilePath, null, FileName, null, null, null, DateTime.Now));
            }

            return Files;
        }
    }
}
