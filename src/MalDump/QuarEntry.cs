using System;

namespace MalDump {
	/*QuarEntry - one quarantined item as a parser returns it*/
	class QuarEntry {
		/*The original path of the quarantined file*/
		public string Path;
		/*The name of the threat the antivirus detected*/
		public string ThreatName;
		/*The time of the detection*/
		public DateTime Timestamp;
		/*The bytes of the original file*/
		public byte[] MalFile;
	}
}
