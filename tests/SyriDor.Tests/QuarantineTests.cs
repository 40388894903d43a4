/*
 * Tests the Defender quarantine reader and the dumper that uploads what it finds. writeQuarantine
 * builds the on-disk layout under a temp root. That is an RC4-encrypted Entries file, made of a
 * header and two sections, plus an RC4-encrypted ResourceData file named by the sample's SHA-1.
 * The tests run the dumper against that root, or WindowsDefenderParser with an empty cache.
 * lastSubmissionId counts the server's submissions so a test can see exactly one upload per new
 * entry and none on a repeat scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MalDump;
using Newtonsoft.Json.Linq;
using SyriDor.Implementation.Business.EDR_Dump;
using Xunit;

namespace SyriDor.Tests
{
    public class QuarantineTests
    {
        [Fact]
        public void quarantinedFileIsUploadedOnce()
        {
            var Server = TestSandbox.Server;
            string Root = TestSandbox.newFolder();
            // The GUID makes the sample unique for each run.
            byte[] Sample = Encoding.ASCII.GetBytes("MZ quarantined sample " + Guid.NewGuid());
            // The long-path prefix is written here. The "File path" assertion below expects it
            // gone.
            writeQuarantine(Root, @"\\?\C:\Users\test\Downloads\bad.exe", "Trojan:Win32/QuarTest", Sample, "file");

            try
            {
                QuarantineDumper Dumper = new QuarantineDumper(new DortatecSandboxClient());
                // The server is shared, so only the difference between these two counts belongs to
                // this scan.
                int Before = lastSubmissionId();
                Dumper.scan(Root);
                int After = lastSubmissionId();

                Assert.Equal(Before + 1, After);
                var Submission = Server.getSubmission(After);
                Assert.Equal(Sample, Submission.Sample);
                Assert.StartsWith("SyriDor: ", Submission.Comments);
                JObject Comments = JObject.Parse(Submission.Comments.Substring("SyriDor: ".Length));
                Assert.Equal("Windows Defender", (string)Comments["AVName"]);
                Assert.Equal("Trojan:Win32/QuarTest", (string)Comments["ThreatName"]);
                // The flag is checked as the string "true", not a JSON boolean.
                Assert.Equal("true", (string)Comments["QuarantineUpload"]);
                Assert.Equal(@"C:\Users\test\Downloads\bad.exe", (string)Comments["File path"]);

                // The event is in the cache now: a second scan uploads nothing.
                Dumper.scan(Root);
                Assert.Equal(After, lastSubmissionId());
            }
            finally
            {
                Directory.Delete(Root, true);
            }
        }

        [Fact]
        public void otherResourceTypeIsSkipped()
        {
            string Root = TestSandbox.newFolder();
            // Writes two resources, "regkey" and then "file", both pointing at the same data.
            writeQuarantine(Root, @"C:\Temp\x.dll", "Trojan:Win32/QuarTest", new byte[] { 1, 2, 3 }, "regkey", "file");

            try
            {
                WindowsDefenderParser Parser = new WindowsDefenderParser();
                // An empty cache means no entry is treated as already seen.
                Parser.setQuarantineCache(new HashSet<string>());
                List<QuarEntry> Entries = Parser.Run(Root);

                // Of the two resources only the "file" one gives an entry.
                QuarEntry Entry = Assert.Single(Entries);
                Assert.Equal(new byte[] { 1, 2, 3 }, Entry.MalFile);
                Assert.Equal(@"C:\Temp\x.dll", Entry.Path);
                Assert.Equal("Trojan:Win32/QuarTest", Entry.ThreatName);
            }
            finally
            {
                Directory.Delete(Root, true);
            }
        }

        [Fact]
        public void absentQuarantineFolderGivesEmptyList()
        {
            WindowsDefenderParser Parser = new WindowsDefenderParser();
            Parser.setQuarantineCache(new HashSet<string>());
            // The folder is a fresh random name, so it does not exist. Run must return an empty
            // list, not throw.
            Assert.Empty(Parser.Run(Path.Combine(Path.GetTempPath(), "quar-" + Guid.NewGuid())));
        }


        // The stand-in numbers submissions 1, 2, 3... in order.
        private static int lastSubmissionId()
        {
            int Id = 0;
            // Walks upward until an id is missing. With submissions 1 to 3 stored,
            // getSubmission(4) is null and 3 is returned. With none stored, 0 is returned.
            while (TestSandbox.Server.getSubmission(Id + 1) != null)
            {
                Id++;
            }
            return Id;
        }

        // Test writer of a Defender quarantine (see /work/shared/defender-quarantine.md): one
        // Entries\{GUID} file with one resource per type, all naming one ResourceData file.
        private static void writeQuarantine(string Root, string OriginalPath, string Threat, byte[] Content, params string[] Types)
        {
            string Quarantine = Path.Combine(Root, "ProgramData", "Microsoft", "Windows Defender", "Quarantine");
            // The SHA-1 in hex names the ResourceData file. Its first two hex characters name the
            // subfolder.
            byte[] Sha1 = SHA1.Create().ComputeHash(Content);
            string Hex = BitConverter.ToString(Sha1).Replace("-", "");

            // ResourceData: a 0x14-byte security descriptor; the file length at L + 0x1C, the bytes at 0x28 + L.
            byte[] Resource = new byte[0x28 + 0x14 + Content.Length];
            // The descriptor length goes at offset 8. Every later offset shifts by this value,
            // written L in the comment above.
            BitConverter.GetBytes(0x14u).CopyTo(Resource, 0x8);
            // The length lands at 0x14 + 0x1C = 0x30 and the content at 0x3C. A 3-byte sample
            // gives a 63-byte resource.
            BitConverter.GetBytes((ulong)Content.Length).CopyTo(Resource, 0x14 + 0x1C);
            Content.CopyTo(Resource, 0x28 + 0x14);
            Directory.CreateDirectory(Path.Combine(Quarantine, "ResourceData", Hex.Substring(0, 2)));
            // Only the encrypted bytes reach the disk.
            File.WriteAllBytes(Path.Combine(Quarantine, "ResourceData", Hex.Substring(0, 2), Hex), rc4(Resource));

            // Section 1 is 0x34 bytes ahead of the threat name, then the UTF-8 name, then one zero
            // byte as terminator.
            byte[] Section1 = new byte[0x34 + Encoding.UTF8.GetByteCount(Threat) + 1];
            // The current time goes at 0x20 as a UTC FILETIME.
            BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(Section1, 0x20);
            Encoding.UTF8.GetBytes(Threat).CopyTo(Section1, 0x34);

            MemoryStream Section2 = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(Section2);
            // Section 2 starts with the resource count and one 4-byte offset slot per resource,
            // filled in by the loop.
            Writer.Write(Types.Length);
            Writer.Write(new byte[4 * Types.Length]);
            for (int n = 0; n < Types.Length; n++)
            {
                // Records where this resource begins and writes that offset into slot n at 4 + 4n.
                // It then returns to the end to write the resource.
                long Offset = Section2.Position;
                Writer.Flush();
                Section2.Position = 4 + 4 * n;
                Writer.Write((uint)Offset);
                Section2.Position = Offset;
                // The original path is written in UTF-16 with a terminating null.
                Writer.Write(Encoding.Unicode.GetBytes(OriginalPath + "\0"));
                Writer.Write((ushort)1);
                Writer.Write(Encoding.ASCII.GetBytes(Types[n] + "\0"));
                // Pads to a multiple of 4 counted from this resource's start. For "C:\Temp\x.dll",
                // 28 path bytes + 2 + 5 for "file\0" make 35, so one zero byte is added.
                while ((Section2.Position - Offset) % 4 != 0)
                {
                    Writer.Write((byte)0);
                }
                Writer.Write(0u);
                // The same SHA-1 ties each resource to the one ResourceData file written above.
                Writer.Write(Sha1);
            }
            Writer.Flush();

            byte[] Header = new byte[0x3C];
            // The header carries the two section lengths at 0x28 and 0x2C, which is how a reader
            // splits the rest of the file.
            BitConverter.GetBytes((uint)Section1.Length).CopyTo(Header, 0x28);
            BitConverter.GetBytes((uint)Section2.Length).CopyTo(Header, 0x2C);
            Directory.CreateDirectory(Path.Combine(Quarantine, "Entries"));
            // Each part is encrypted by its own rc4 call. The keystream restarts for the header,
            // Section 1 and Section 2.
            File.WriteAllBytes(Path.Combine(Quarantine, "Entries", "{" + Guid.NewGuid().ToString().ToUpper() + "}"),
                rc4(Header).Concat(rc4(Section1)).Concat(rc4(Section2.ToArray())).ToArray());
        }

        /// <summary>
        /// 512 hex digits, read as the 256 key bytes below.
        /// </summary>
        private const string KeyHex =
            "1E87781B8DBAA844CE69702C0C78B786A3F623B738F5EDF9AF83530FB3FC54FAA21EB9CF1331FD0F0DA954F687CB9E18279697900E53FB317C9CBCE48E23D053"
            + "71ECC15951B8F3649D7CA33ED68DC9047E82C9BAAD9799D0D458CB847CA9FFBE3C8A775233557DDE13A8B14087CC1BC8F10F6ECDD083A959CFF84A9D1D50755E"
            + "3E191818AF23E2293558766D2C07E25712B2CA0B535ED8F6C56CE73D24BDD0291771861A54B4C285A9A3DB7ACA6D224AEACD621DB9F2A22ED1E9E11D75BED7DC"
            + "0ECB0A8E68A2FF1263408DC808DFFD164B116774CD0B9B8D05411ED6262E429BA495676B8398DB2F35D3C1B9CED52636F2765E1A95CB7CA4C3DDABDDBFF38253";

        /// <summary>
        /// Byte i is the hex pair at characters 2i and 2i+1.
        /// </summary>
        private static readonly byte[] Key = Enumerable.Range(0, 256).Select(i => Convert.ToByte(KeyHex.Substring(2 * i, 2), 16)).ToArray();

        // RC4 from the identity state with the quarantine key; the same call encrypts and decrypts.
        private static byte[] rc4(byte[] Data)
        {
            byte[] S = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            // Key schedule: one pass of swaps mixes the 256 key bytes into the state.
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + S[i] + Key[i]) & 0xFF;
                byte T = S[i]; S[i] = S[j]; S[j] = T;
            }
            byte[] Result = new byte[Data.Length];
            // Each output byte is the input XORed with the next keystream byte. Applying the call
            // twice gives the input back.
            for (int n = 0, i = 0, j = 0; n < Data.Length; n++)
            {
                i = (i + 1) & 0xFF;
                j = (j + S[i]) & 0xFF;
                byte T = S[i]; S[i] = S[j]; S[j] = T;
                Result[n] = (byte)(Data[n] ^ S[(S[i] + S[j]) & 0xFF]);
            }
            return Result;
        }
    }
}
