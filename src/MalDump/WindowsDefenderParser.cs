using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MalDump {
	/*WindowsDefenderParser - reads the Windows Defender quarantine: one Entries\{GUID} file per
	 * quarantine event, pointing to ResourceData\XX\<SHA1> files that hold the original files.
	 * Every section is RC4-encrypted with one fixed key*/
	class WindowsDefenderParser : AntivirusParser {
		/*The fixed 256-byte RC4 key of the quarantine files*/
		private static readonly byte[] Key = {
			0x1E, 0x87, 0x78, 0x1B, 0x8D, 0xBA, 0xA8, 0x44, 0xCE, 0x69, 0x70, 0x2C, 0x0C, 0x78, 0xB7, 0x86,
			0xA3, 0xF6, 0x23, 0xB7, 0x38, 0xF5, 0xED, 0xF9, 0xAF, 0x83, 0x53, 0x0F, 0xB3, 0xFC, 0x54, 0xFA,
			0xA2, 0x1E, 0xB9, 0xCF, 0x13, 0x31, 0xFD, 0x0F, 0x0D, 0xA9, 0x54, 0xF6, 0x87, 0xCB, 0x9E, 0x18,
			0x27, 0x96, 0x97, 0x90, 0x0E, 0x53, 0xFB, 0x31, 0x7C, 0x9C, 0xBC, 0xE4, 0x8E, 0x23, 0xD0, 0x53,
			0x71, 0xEC, 0xC1, 0x59, 0x51, 0xB8, 0xF3, 0x64, 0x9D, 0x7C, 0xA3, 0x3E, 0xD6, 0x8D, 0xC9, 0x04,
			0x7E, 0x82, 0xC9, 0xBA, 0xAD, 0x97, 0x99, 0xD0, 0xD4, 0x58, 0xCB, 0x84, 0x7C, 0xA9, 0xFF, 0xBE,
			0x3C, 0x8A, 0x77, 0x52, 0x33, 0x55, 0x7D, 0xDE, 0x13, 0xA8, 0xB1, 0x40, 0x87, 0xCC, 0x1B, 0xC8,
			0xF1, 0x0F, 0x6E, 0xCD, 0xD0, 0x83, 0xA9, 0x59, 0xCF, 0xF8, 0x4A, 0x9D, 0x1D, 0x50, 0x75, 0x5E,
			0x3E, 0x19, 0x18, 0x18, 0xAF, 0x23, 0xE2, 0x29, 0x35, 0x58, 0x76, 0x6D, 0x2C, 0x07, 0xE2, 0x57,
			0x12, 0xB2, 0xCA, 0x0B, 0x53, 0x5E, 0xD8, 0xF6, 0xC5, 0x6C, 0xE7, 0x3D, 0x24, 0xBD, 0xD0, 0x29,
			0x17, 0x71, 0x86, 0x1A, 0x54, 0xB4, 0xC2, 0x85, 0xA9, 0xA3, 0xDB, 0x7A, 0xCA, 0x6D, 0x22, 0x4A,
			0xEA, 0xCD, 0x62, 0x1D, 0xB9, 0xF2, 0xA2, 0x2E, 0xD1, 0xE9, 0xE1, 0x1D, 0x75, 0xBE, 0xD7, 0xDC,
			0x0E, 0xCB, 0x0A, 0x8E, 0x68, 0xA2, 0xFF, 0x12, 0x63, 0x40, 0x8D, 0xC8, 0x08, 0xDF, 0xFD, 0x16,
			0x4B, 0x11, 0x67, 0x74, 0xCD, 0x0B, 0x9B, 0x8D, 0x05, 0x41, 0x1E, 0xD6, 0x26, 0x2E, 0x42, 0x9B,
			0xA4, 0x95, 0x67, 0x6B, 0x83, 0x98, 0xDB, 0x2F, 0x35, 0xD3, 0xC1, 0xB9, 0xCE, 0xD5, 0x26, 0x36,
			0xF2, 0x76, 0x5E, 0x1A, 0x95, 0xCB, 0x7C, 0xA4, 0xC3, 0xDD, 0xAB, 0xDD, 0xBF, 0xF3, 0x82, 0x53
		};
		private const int HeaderLength = 0x3C;

		protected override string GetName() {
			return "Windows Defender";
		}

		/*Signature: Run
		 * Input: root - the root of the system drive (C:\ on Windows)
		 * Returns: the quarantined files of the quarantine events not seen before; an empty list
		 * if there is no quarantine folder*/
		public override List<QuarEntry> Run(string root) {
			List<QuarEntry> entries = new List<QuarEntry>();
			string quarantine = Path.Combine(root, "ProgramData", "Microsoft", "Windows Defender", "Quarantine");
			string entriesFolder = Path.Combine(quarantine, "Entries");

			if (!Directory.Exists(entriesFolder))
				return entries;

			foreach (string entryFile in Directory.GetFiles(entriesFolder)) {
				try {
					entries.AddRange(parseEntry(entryFile, quarantine));
				} catch (Exception e) {
					Logger.Error("Unable to parse quarantine entry " + entryFile, e);
				}
			}
			return entries;
		}

		/*Reads one Entries file; its resources of type "file" whose ResourceData file exists
		 * become QuarEntries, unless the event is in the quarantine cache*/
		private List<QuarEntry> parseEntry(string entryFile, string quarantine) {
			List<QuarEntry> entries = new List<QuarEntry>();
			byte[] data = File.ReadAllBytes(entryFile);

			byte[] header = rc4(data, 0, HeaderLength);
			int length1 = (int)BitConverter.ToUInt32(header, 0x28);
			int length2 = (int)BitConverter.ToUInt32(header, 0x2C);
			byte[] section1 = rc4(data, HeaderLength, length1);
			byte[] section2 = rc4(data, HeaderLength + length1, length2);

			DateTime timestamp = DateTime.FromFileTimeUtc((long)BitConverter.ToUInt64(section1, 0x20));
			string threatName = Encoding.UTF8.GetString(section1, 0x34, Array.IndexOf(section1, (byte)0, 0x34) - 0x34);

			if (!isUnseenQuarID(Path.GetFileName(entryFile), timestamp))
				return entries;

			int count = (int)BitConverter.ToUInt32(section2, 0);
			for (int n = 0; n < count; n++) {
				int offset = (int)BitConverter.ToUInt32(section2, 4 + 4 * n);

				//The original path, UTF-16LE, ended by a 0 character
				int pos = offset;
				while (BitConverter.ToUInt16(section2, pos) != 0)
					pos += 2;
				string path = Encoding.Unicode.GetString(section2, offset, pos - offset);
				if (path.StartsWith(@"\\?\"))
					path = path.Substring(4);
				//Skip the 0 character and the field count
				pos += 4;

				//The resource type, ASCII, ended by a 0 byte
				int typeStart = pos;
				while (section2[pos] != 0)
					pos++;
				string type = Encoding.ASCII.GetString(section2, typeStart, pos - typeStart);
				pos++;

				//Padding to a multiple of 4 from the resource's offset, then 4 bytes skipped
				pos += (4 - (pos - offset) % 4) % 4;
				pos += 4;
				string sha1 = BitConverter.ToString(section2, pos, 20).Replace("-", "");

				string resourceFile = Path.Combine(quarantine, "ResourceData", sha1.Substring(0, 2), sha1);
				if (type != "file" || !File.Exists(resourceFile))
					continue;

				QuarEntry entry = new QuarEntry();
				entry.Path = path;
				entry.ThreatName = threatName;
				entry.Timestamp = timestamp;
				entry.MalFile = readResource(resourceFile);
				entries.Add(entry);
			}
			return entries;
		}

		/*Decrypts a ResourceData file and returns the original file's bytes*/
		private static byte[] readResource(string resourceFile) {
			byte[] data = File.ReadAllBytes(resourceFile);
			data = rc4(data, 0, data.Length);
			int securityDescriptorLength = (int)BitConverter.ToUInt32(data, 0x8);
			long length = (long)BitConverter.ToUInt64(data, securityDescriptorLength + 0x1C);
			byte[] malFile = new byte[length];
			Array.Copy(data, 0x28 + securityDescriptorLength, malFile, 0, length);
			return malFile;
		}

		/*RC4 with a fresh state: the key schedule starts from the state in base64IV*/
		private static byte[] rc4(byte[] data, int offset, int count) {
			byte[] s = Convert.FromBase64String(base64IV);
			byte swap;
			int i, j = 0;

			for (i = 0; i < 256; i++) {
				j = (j + s[i] + Key[i]) & 0xFF;
				swap = s[i]; s[i] = s[j]; s[j] = swap;
			}

			byte[] result = new byte[count];
			i = 0;
			j = 0;
			for (int n = 0; n < count; n++) {
				i = (i + 1) & 0xFF;
				j = (j + s[i]) & 0xFF;
				swap = s[i]; s[i] = s[j]; s[j] = swap;
				result[n] = (byte)(data[offset + n] ^ s[(s[i] + s[j]) & 0xFF]);
			}
			return result;
		}
	}
}
