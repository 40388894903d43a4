using System;
using System.IO;

namespace SyriDor {
    public class UserSettingsStore {

        /// <summary>
        /// The path in the users directory where we store our user settings
        /// </summary>
        public static string SettingStorePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SyriDor\\";

        public static void init() {
            try {
                // Drops the trailing backslash so only the SyriDor folder itself is created;
                // failures are swallowed, so later file calls may throw.
                Directory.CreateDirectory(SettingStorePath.Substring(0, SettingStorePath.Length - 1));
            } catch (Exception) {

            }
        }

        public static void storeBoolean(string name, bool value) {

            if (value) {
                // A setting is true when its marker file exists; the empty file is closed at once.
                using (File.Create(SettingStorePath + name)) {

                }
            } else {
                File.Delete(SettingStorePath + name);
            }
        }

        public static bool getBoolean(string name) {
            try {
                // A missing file, or any error checking it, reads as false.
                return File.Exists(SettingStorePath + name);
            } catch (Exception) {

            }
            return false;
        }

    }
}
