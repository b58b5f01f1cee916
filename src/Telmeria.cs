/*
 * Starts a hidden helper process for the widget and drives it through files in a per-app folder
 * under the user's application data directory. Initialize writes the host executable path and the
 * serialized config into that folder, then launches Support.exe with a hashed timestamp and the
 * config path. Show, Hide and logging queue events through UnityEventManager, Update drains
 * returned events through WebViewEventManager, and CleanUp kills the process. The event managers
 * derive their folder from executablePath, so it needs to be set before they are first used.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;


namespace MileTor
{

    public class Telmeria
    {
        static Process WebViewProcess = null;

        static bool isInitialized = false;

        internal static string executablePath = string.Empty;

        /// <summary>
        /// Returns the Base64 HMAC-SHA256 of the UTF-8 timestamp, keyed by the UTF-8 secret; the
        /// digest is 32 bytes, so the result is 44 characters.
        /// </summary>
        private static string GenerateHash(string secretKey, string timestamp)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp)));
            }
        }
        
        public static void Initialize(string streamingAssetsPath, TelmeriaConfig config)
        {
            // A second call is ignored while the flag is set; CleanUp clears it, so a later call
            // launches again.
            if (isInitialized)
            {
                return;
            }

            string path = Path.Combine(streamingAssetsPath, "Executables", "Telmeria", "Support.exe");

            // Both are set before InitializeLogger and Log read them, and executablePath comes
            // before any hashing because the per-app folder name is derived from it.
            Utilities.isLoggingEnabled = config.EnableLogging;
            executablePath = path;

            Utilities.InitializeLogger();
            Utilities.Log("Initializing Widget ");

            string unityExePath = Process.GetCurrentProcess().MainModule.FileName;
            string[] args = Environment.GetCommandLineArgs();

            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string supportExePath = executablePath;
            // Same folder name the other classes compute from executablePath, so all files land in
            // one directory.
            string uniqueAppNameHash = Utilities.GetUniqueStringForCurrentApp(supportExePath);
            string uniqueAppNameHashDirectory = Path.Combine(appDataPath, "Telmeria", uniqueAppNameHash);

            Directory.CreateDirectory(uniqueAppNameHashDirectory);

            // Records the running host's executable path in the per-app folder.
            File.WriteAllText(Path.Combine(appDataPath, "Telmeria", uniqueAppNameHash, "exePath"), unityExePath);

            // Round-trip UTC time, passed to the helper together with its hash.
            string timestamp = DateTime.UtcNow.ToString("o");
            string hash = GenerateHash("Telmeria", timestamp);


            string configJson = JsonConvert.SerializeObject(config, Formatting.Indented);

            Utilities.Log($"Config JSON: {configJson}");
            string configPath = Path.Combine(appDataPath, "Telmeria", Utilities.GetUniqueStringForCurrentApp(supportExePath), "config.json");
            File.WriteAllText(configPath, configJson);

            // Arguments are hash, timestamp and quoted config path; the quotes keep a path with
            // spaces as one argument, and Base64 and the round-trip format contain no spaces.
            ProcessStartInfo psi = new ProcessStartInfo(supportExePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = hash + " " + timestamp + " \"" + configPath + "\""  
            };

            // A failed launch is only printed; the flag is still set below, so Initialize will not
            // retry until CleanUp runs.
            try
            {
                WebViewProcess = new Process { StartInfo = psi };
                WebViewProcess.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error launching web view: " + e.Message);
                WebViewProcess = null;
            }    

            isInitialized = true;

            Utilities.Log("Widget Initialized");
        }

        public static void CleanUp()
        {
            Utilities.Log("Widget Cleaned Up");
            isInitialized = false;

            // Waits 1.1 seconds before killing; Kill runs only if a launch succeeded.
            Thread.Sleep(1100);

            if (WebViewProcess != null)
            {
                WebViewProcess.Kill();
                WebViewProcess = null;
            }
        }

        public static void Hide()
        {
            Utilities.Log("Hiding Widget");

            // Queues the event in unity2webevents.json; the data value is a fixed string.
            UnityEventManager.AddEvent(EventConstants.HIDE_EVENT, "OptionalData");
        }

        public static void Show()
        {
            Utilities.Log("Showing Widget");

            UnityEventManager.AddEvent(EventConstants.SHOW_EVENT, "OptionalData");
        }


        public static void Update()
        {
            // Reads and empties web2unityevents.json on each call.
            WebViewEventManager.HandleEvents();
        }
    }

}
