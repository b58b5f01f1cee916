using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace MileTor.Tests
{
    /// <summary>
    /// Telmeria's state is static and the event files' folder is fixed when first used, so all
    /// tests share one StreamingAssets folder and run one at a time in this one class.
    /// </summary>
    public class TelmeriaTests : IDisposable
    {
        static readonly string StreamingAssets;
        static readonly string SupportExe;
        static readonly string Folder;

        static TelmeriaTests()
        {
            // .NET answers "" for ApplicationData unless this folder exists; its name holds a space,
            // as a user's profile path may.
            string root = Directory.CreateTempSubdirectory("telmeria ").FullName;
            // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, so Telmeria's files
            // land under this temp root rather than the real profile.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            StreamingAssets = Path.Combine(root, "StreamingAssets");
            SupportExe = Path.Combine(StreamingAssets, "Executables", "Telmeria", "Support.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(SupportExe));
            // The expected folder name is the first 8 lowercase hex characters of the SHA-256 of
            // the Support.exe path, with '/' turned into '\' before hashing.
            string key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(SupportExe.Replace('/', '\\'))));
            Folder = Path.Combine(root, "Telmeria", key.Substring(0, 8));
        }

        /// <summary>
        /// Writes Support.exe as a script that records its process id and arguments a line each, then
        /// waits to be killed; an earlier test's record is dropped.
        /// </summary>
        public TelmeriaTests()
        {
            File.Delete(SupportExe + ".run");
            // The script uses exec so sleep keeps the shell's process id, which makes the recorded
            // $$ the process that CleanUp must end.
            File.WriteAllText(SupportExe, "#!/bin/sh\nprintf '%s\\n' $$ \"$@\" > \"$0.run\"\nexec sleep 60\n");
            // The script needs the execute bit, or the launch fails as in the failed-launch test.
            File.SetUnixFileMode(SupportExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public void Dispose()
        {
            // Ends the support process and resets the static state so every test can call
            // Initialize again.
            Telmeria.CleanUp();
        }

        static string InFolder(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>
        /// Waits for the script's record of its start and deletes it: process id, hash, timestamp
        /// and config path.
        /// </summary>
        static string[] TakeRun()
        {
            string run = SupportExe + ".run";
            // Polls for at most 100 × 50 ms = 5 s and waits for the trailing newline so a
            // half-written record is never read; if no record appears, the read below throws.
            for (int i = 0; i < 100 && !(File.Exists(run) && File.ReadAllText(run).EndsWith("\n")); i++)
            {
                Thread.Sleep(50);
            }

            // Trim drops the final newline so the split gives no empty last field.
            string[] fields = File.ReadAllText(run).Trim().Split('\n');
            File.Delete(run);
            return fields;
        }

        static string UnityEvents()
        {
            // Re-serializing without indentation makes the comparison independent of how the file
            // was formatted.
            return JArray.Parse(File.ReadAllText(InFolder("unity2webevents.json"))).ToString(Formatting.None);
        }

        [Fact]
        public void Initialize_WritesFilesAndStartsSupportWithLaunchHash()
        {
            Telmeria.Initialize(StreamingAssets, new TelmeriaConfig { Domain = "d", ResizeMode = ResizeMode.WideCenter });
            string[] run = TakeRun();
            // This second call must be ignored while Telmeria is running, which is why config.json
            // below still holds "d".
            Telmeria.Initialize(StreamingAssets, new TelmeriaConfig { Domain = "other" });

            Assert.Equal(Process.GetCurrentProcess().MainModule.FileName, File.ReadAllText(InFolder("exePath")));
            JObject config = JObject.Parse(File.ReadAllText(InFolder("config.json")));
            Assert.Equal("d", (string)config["Domain"]);
            // WideCenter is written as the number 3, and the unset fields Cifs, Tags and Filter
            // are written as null.
            Assert.Equal(3, (int)config["ResizeMode"]);
            Assert.All(new[] { "Cifs", "Tags", "Filter" }, name => Assert.Equal(JTokenType.Null, config[name].Type));

            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes("Telmeria")))
            {
                // Argument 1 must be the Base64 HMAC-SHA256 of the timestamp argument, keyed with
                // "Telmeria".
                Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(run[2]))), run[1]);
            }
            Assert.Equal(InFolder("config.json"), run[3]);
        }

        [Fact]
        public void FailedLaunch_OnlyPrints_AndCleanUpLetsInitializeRunAgain()
        {
            // With no executable, the launch fails, and Initialize must not throw.
            File.Delete(SupportExe);
            Telmeria.Initialize(StreamingAssets, new TelmeriaConfig());
            Telmeria.CleanUp();
            Telmeria.Initialize(StreamingAssets, new TelmeriaConfig { AppId = "again" });

            Assert.Equal("again", (string)JObject.Parse(File.ReadAllText(InFolder("config.json")))["AppId"]);
        }

        [Fact]
        public void ShowAndHide_AddEventsNewestFirst()
        {
            Telmeria.Initialize(StreamingAssets, new TelmeriaConfig());
            // Resets the event file after Initialize so only Show and Hide events are compared.
            File.WriteAllText(InFolder("unity2webevents.json"), "[]");
            Telmeria.Show();
            Telmeria.Hide();

            Assert.Equal("[{\"name\":\"hide\",\"data\":\"OptionalData\"},{\"name\":\"show\",\"data\":\"OptionalData\"}]", UnityEvents());
        }

        [Fact]
        public void Update_DrainsWebEvents_AndLeavesFilesUnder5Bytes()
        {
            Telmeria.Initialize(StreamingAssets, new TelmeriaConfig());
            string web = InFolder("web2unityevents.json");
            // A readable array is handled and the file is rewritten to "[]".
            File.WriteAllText(web, "[{\"name\":\"close\",\"data\":null},{\"name\":\"other\",\"data\":1}]");
            Telmeria.Update();
            Assert.Equal("[]", File.ReadAllText(web));

            // "[{}]" is 4 bytes, below the 5-byte threshold, so Update leaves it untouched.
            File.WriteAllText(web, "[{}]");
            Telmeria.Update();
            Assert.Equal("[{}]", File.ReadAllText(web));
        }

        [Fact]
        public void CleanUp_EndsSupportAndLetsInitializeRunAgain()
        {
            Telmeria.Initialize(StreamingAssets, new TelmeriaConfig());
            int pid = int.Parse(TakeRun()[0]);
            Telmeria.CleanUp();

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as already ended.
                Assert.True(Process.GetProcessById(pid).WaitForExit(5000));
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
            Telmeria.Initialize(StreamingAssets, new TelmeriaConfig());
            // A new process id shows that CleanUp let Initialize launch a fresh process.
            Assert.NotEqual(pid, int.Parse(TakeRun()[0]));
        }

        [Fact]
        public void Logging_SendsLogEventsAndEmptiesLogTxt_ElseDeletesIt()
        {
            // The folder must exist beforehand so the old log.txt is there when Initialize runs.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(InFolder("log.txt"), "old");
            File.WriteAllText(InFolder("unity2webevents.json"), "[]");
            Telmeria.Initialize(StreamingAssets, new TelmeriaConfig { EnableLogging = true });
            Assert.Equal("", File.ReadAllText(InFolder("log.txt")));
            Assert.Contains("{\"name\":\"log\",\"data\":\"Widget Initialized\"}", UnityEvents());
            Telmeria.CleanUp();

            File.WriteAllText(InFolder("unity2webevents.json"), "[]");
            Telmeria.Initialize(StreamingAssets, new TelmeriaConfig());
            Telmeria.Show();
            // Without EnableLogging, log.txt is deleted and no log event is added.
            Assert.False(File.Exists(InFolder("log.txt")));
            Assert.Equal("[{\"name\":\"show\",\"data\":\"OptionalData\"}]", UnityEvents());
        }
    }
}
