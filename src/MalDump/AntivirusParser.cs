using log4net;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System;

namespace MalDump {
    /*Abstract AntivirusParser class - is the base for all concreete
     * AV classes that extract quarantined files*/
	abstract class AntivirusParser {
		/*Base64 encoded Initialization Vector for decrypting AV specific encrypted malware blobs - as used in MalDump**/

		protected const string base64IV = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8gISIjJCUmJygpKissLS4vMDEyMzQ1Njc4OTo7PD0+P0BBQkNERUZHSElKS0xNTk9QUVJTVFVWV1hZWltcXV5fYGFiY2RlZmdoaWprbG1ub3BxcnN0dXZ3eHl6e3x9fn+AgYKDhIWGh4iJiouMjY6PkJGSk5SVlpeYmZqbnJ2en6ChoqOkpaanqKmqq6ytrq+wsbKztLW2t7i5uru8vb6/wMHCw8TFxsfIycrLzM3Oz9DR0tPU1dbX2Nna29zd3t/g4eLj5OXm5+jp6uvs7e7v8PHy8/T19vf4+fr7/P3+/w==";
		protected static readonly ILog Logger = LogManager.GetLogger(typeof(AntivirusParser));
		private HashSet<string> QuarantineCache;
		protected abstract string GetName();
		public abstract List<QuarEntry> Run(string root);

		public string Name {
			get {  return GetName(); }
		}

		/// <summary>
		/// The set is held by reference, not copied, and must be set before either isUnseen method
		/// is called.
		/// </summary>
		public void setQuarantineCache(HashSet<string> QuarantineCache) {
			this.QuarantineCache = QuarantineCache;
		}

		/*Signature: isUnseenQuarFile
		 * Input: QuarFile - The absolute path of the quarantined item
		 * Returns: True if the quarantined item is not in the quarantine cache,
		 * false otherwise*/
		public bool isUnseenQuarFile (string QuarFile) {
			StringBuilder tempBuilder = new StringBuilder();
			tempBuilder.Append(GetName());
			// Only the file name goes into the key, so items with the same name and write time in
			// different folders count as one item.
			tempBuilder.Append(Path.GetFileName(QuarFile));
			tempBuilder.Append(new FileInfo(QuarFile).LastWriteTime.ToString());

			if (QuarantineCache.Contains(tempBuilder.ToString()))
				return false;
			
			// The check also records the key, so any later call with the same key returns false.
			QuarantineCache.Add(tempBuilder.ToString());
			return true;
		}
		
		/*Signature: isUnseenQuarID
		 * Input: ID - The name/descripter of the quarentine item (Microsoft)
		 * Input: TimeStamp - the modified time of the quarantiened item 
		 * Returns: True if the quarantined item is not in the quarantine cache,
		 * false otherwise*/
		public bool isUnseenQuarID(string ID, DateTime TimeStamp) {
			StringBuilder tempBuilder = new StringBuilder();
			tempBuilder.Append(GetName());
			tempBuilder.Append(ID);
			// The timestamp is formatted in the current culture.
			tempBuilder.Append(TimeStamp.ToString());
			Logger.Info(QuarantineCache.Count);
			if (QuarantineCache.Contains(tempBuilder.ToString()))
				return false;

			QuarantineCache.Add(tempBuilder.ToString());
			return true;
		}
	}
}
