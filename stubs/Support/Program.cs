// Stand-in for the widget's support (web view) process, which can't be had here. It shows no
// window: it checks the launch hash, then prints and empties the game's events.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MileTor.Support
{
    static class Program
    {
        /// <summary>
        /// Arguments: hash, timestamp and the config path.
        /// </summary>
        static int Main(string[] args)
        {
            string timestamp = args[1];
            string configPath = args[2];

            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes("Telmeria")))
            {
                if (Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp))) != args[0])
                {
                    Console.WriteLine("Support: bad launch hash");
                    return 1;
                }
            }

            JObject config = JObject.Parse(File.ReadAllText(configPath));
            Console.WriteLine($"Support: started for {config["Domain"]} {config["AppId"]} {config["WidgetType"]}");

            string folder = Path.GetDirectoryName(configPath);
            string eventsJsonPath = Path.Combine(folder, "unity2webevents.json");
            Mutex fileMutex = new Mutex(false, "Global\\UnityEventsFileMutex");

            // Runs until CleanUp kills the process.
            while (true)
            {
                fileMutex.WaitOne();
                try
                {
                    JArray events = JArray.Parse(File.ReadAllText(eventsJsonPath));

                    // The game writes newest first, so the oldest is taken from the end.
                    for (int i = events.Count - 1; i >= 0; i--)
                    {
                        Console.WriteLine($"Support: {events[i]["name"]} {events[i]["data"]}");
                        if ((string)events[i]["name"] == "log")
                        {
                            File.AppendAllText(Path.Combine(folder, "log.txt"), events[i]["data"] + Environment.NewLine);
                        }
                    }

                    if (events.Count > 0)
                    {
                        File.WriteAllText(eventsJsonPath, "[]");
                    }
                }
                catch (Exception e) when (e is JsonException || e is IOException)
                {
                    // An empty, missing or unparsable file is left alone.
                }
                finally
                {
                    fileMutex.ReleaseMutex();
                }

                Thread.Sleep(100);
            }
        }
    }
}
