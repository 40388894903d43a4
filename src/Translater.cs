/*
 * Maps text keys to strings for the configured language, loaded lazily from translation.xml beside
 * the executing assembly on the first getText call, using def elements under the language matching
 * the uppercased Language app setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Configuration;

namespace SyriDor {
    public static class Translater {

        private static readonly ILog Logger= LogManager.GetLogger(typeof(Translater));
        private static IDictionary<string, string> Mapping= new Dictionary<string, string>();

        private static void init() {
            XmlDocument doc = new XmlDocument();
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

           
			try {
                doc.Load(assemblyFolder + "\\translation.xml");
                Logger.Debug("Read settings from " + assemblyFolder + " "+ConfigurationManager.AppSettings["Language"]);
				// A duplicate def name makes Add throw; the catch below keeps the entries added
				// before it.
				foreach(XmlNode node in doc.SelectNodes("/translation/languages/language[@name='"+ConfigurationManager.AppSettings["Language"].ToUpper()+ "']/def")) {
					Mapping.Add(node.Attributes["name"].InnerText, node.InnerText);
				}
            }
            catch (Exception e) {
                Logger.Error("Unable to load language translation Exception " + e);
            }
        }

        public static string getText(string Key) {
            // An empty map, from a failed load or a language without defs, reloads on every call.
            if(Mapping.Count == 0) {
                init();
            }

            // Missing keys yield the literal Unknown instead of throwing.
            if (!Mapping.ContainsKey(Key)) {
                return "Unknown";
            }
            return Mapping[Key];
        }
    }
}
