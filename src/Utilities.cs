/*
 * Holds the logging switch, the eight-character folder name derived from the helper's path, and
 * log file setup. Log does not write to a file: it queues a log event through UnityEventManager,
 * so every message goes to the helper's event file and takes the cross-process mutex.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;



namespace MileTor
{
    class Utilities
    {
        internal static bool isLoggingEnabled = false;

        /// <summary>
        /// Normalizes forward slashes to backslashes so both spellings of a path give the same
        /// name, e.g. C:/a/b and C:\a\b; null returns a fixed string instead.
        /// </summary>
        public static string GetUniqueStringForCurrentApp(string name)
        {
            if(name == null)
            {
                return "12345678";
            }

            name = name.Replace("/", @"\");

            return GenerateConsistentHash(name);
        }

        private static string GenerateConsistentHash(string input)
        {
            // UTF-8 bytes, SHA-256, lowercase hex, then the first 8 characters, which are the
            // first 4 digest bytes; distinct paths share a name only if those bytes match.
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder hashStringBuilder = new StringBuilder();

                // Convert the byte array to hexadecimal string
                foreach (byte b in hashBytes)
                {
                    hashStringBuilder.Append(b.ToString("x2")); // "x2" for lowercase hexadecimal
                }

                return hashStringBuilder.ToString().Substring(0, 8);  // Return only the first 8 hexadecimal characters
            }
        }


        public static void InitializeLogger()
        {
            // With logging off, any log.txt left in the per-app folder is deleted and nothing is
            // created.
            if (!Utilities.isLoggingEnabled)
            {
                // Cleaning up existing log file.
                string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telmeria", Utilities.GetUniqueStringForCurrentApp(Telmeria.executablePath), "log.txt");


                if (File.Exists(logFilePath))
                {
                    File.Delete(logFilePath);
                }

                return;
            }

            string AppDataLogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telmeria", Utilities.GetUniqueStringForCurrentApp(Telmeria.executablePath), "log.txt");

            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telmeria", Utilities.GetUniqueStringForCurrentApp(Telmeria.executablePath)));

            // With logging on, the folder is ensured and log.txt is truncated to empty.
            File.WriteAllText(AppDataLogFilePath, string.Empty);
        }

        public static void Log(string message)
        {
            if (Utilities.isLoggingEnabled)
            {
                // Each message becomes a log event; with logging off, messages are dropped.
                UnityEventManager.AddEvent(EventConstants.LOG_EVENT, message);
            }
        }

    }
}
