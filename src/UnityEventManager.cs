/*
 * Appends named events to unity2webevents.json in the per-app folder, a JSON array shared with
 * other processes. A system-wide named mutex guards each read-modify-write, and the file is
 * reloaded before each insert so events written elsewhere are kept.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;

namespace MileTor
{
    class UnityEventManager
    {
        /// <summary>
        /// Reloaded from the file on each AddEvent; if parsing fails it keeps its previous
        /// contents.
        /// </summary>
        private static JArray Events = new JArray();
        /// <summary>
        /// The Global prefix makes the name visible across sessions, so access is serialized
        /// between processes.
        /// </summary>
        private static readonly Mutex FileMutex = new Mutex(false, "Global\\UnityEventsFileMutex");

        /// <summary>
        /// Computed once at static initialization from executablePath as it is at that moment.
        /// </summary>
        private static string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telmeria", Utilities.GetUniqueStringForCurrentApp(Telmeria.executablePath));
        private static string eventsJsonPath = Path.Combine(appDataPath, "unity2webevents.json");
        
        private static void Initialize()
        {
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            if (!File.Exists(eventsJsonPath))
            {
                // A new file is empty, which JArray.Parse rejects; the exception is printed and
                // Events stays as it was, so the first AddEvent writes the array held in memory.
                File.Create(eventsJsonPath).Close(); // Ensure the file is closed after creation.
            }

            try
            {
                FileMutex.WaitOne();

                Events = JArray.Parse(File.ReadAllText(eventsJsonPath));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                FileMutex.ReleaseMutex();
            }
        }

        public static void AddEvent(string name, string data)
        {
            // Held from the read to the write; Initialize takes it once more inside.
            FileMutex.WaitOne();
            Initialize();

            JObject newEvent = new JObject
            {
                ["name"] = name,
                ["data"] = data
            };

            // Newest event goes first in the array.
            Events.Insert(0, newEvent);

            try
            {
                FileMutex.WaitOne();

                File.WriteAllText(eventsJsonPath, Events.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                FileMutex.ReleaseMutex();
            }

            // Balances the outer WaitOne; a Mutex counts acquisitions per thread, so three waits
            // need three releases.
            FileMutex.ReleaseMutex();
        }
    }
}
