/*
 * Drains events from web2unityevents.json in the per-app folder, guarded by a system-wide named
 * mutex. HandleEvents loads the file into Events, removes each entry, then resets the file to an
 * empty array.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;

namespace MileTor
{
    class WebViewEventManager
    {
        /// <summary>
        /// Reloaded on each HandleEvents that passes the size check; on a parse failure it keeps
        /// its prior contents.
        /// </summary>
        private static JArray Events = new JArray();
        private static readonly Mutex FileMutex = new Mutex(false, "Global\\WebEventsFileMutex");

        private static string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telmeria", Utilities.GetUniqueStringForCurrentApp(Telmeria.executablePath));
        private static string eventsJsonPath = Path.Combine(appDataPath, "web2unityevents.json");

        private static void Initialize()
        {
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            if (!File.Exists(eventsJsonPath))
            {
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

        public static void HandleEvents()
        {   

            // Files under 5 bytes, such as the 2-byte "[]" this method writes, hold no events, so
            // the mutex and parse are skipped; a missing file goes on and Initialize creates it.
            if (File.Exists(eventsJsonPath) && new FileInfo(eventsJsonPath).Length < 5)
            {
                return;
            }
    
            // Held from the read to the write; Initialize takes it once more inside.
            FileMutex.WaitOne();
            Initialize();
    
            // Takes entries from the end of the array; each removal shrinks Count until the loop
            // ends.
            while (Events != null && Events.Count > 0)
            {
                JObject eventObject = Events.Last as JObject;
                if (eventObject != null)
                {
                    string name = eventObject["name"].ToString();
                    JToken data = eventObject["data"];

                    Events.Remove(eventObject);    
                }
            }

            // Written while the mutex is still held, so no event can be added between the read and
            // this reset.
            File.WriteAllText(eventsJsonPath, "[]");
    
            // Releases the outer WaitOne; Initialize's own wait was released inside it.
            FileMutex.ReleaseMutex();
        }
    }
}
