using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using LocalRatingSystem.Example;
using RiskOfOptions;
using RoR2;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The plug-in and the stand-ins keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocalRatingSystem.Tests
{
    /// <summary>
    /// One test's game: its own game folder (the working folder) and ApplicationData, the static
    /// state of the plug-in and the stand-ins reset, and the example host started in it.
    /// </summary>
    public sealed class Game
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("lrs-").FullName;
        private readonly StringWriter output = new StringWriter();
        private Host host = null!;

        /// <summary>The plug-in's static fields as they are before any plug-in starts.</summary>
        private static readonly (FieldInfo, object?)[] pluginStatics = typeof(MMRPlugin)
            .GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(field => !field.IsLiteral).Select(field => (field, field.GetValue(null))).ToArray();

        public Game(bool developerMode = false)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "appdata"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "appdata"));
            Directory.SetCurrentDirectory(Folder);
            if (developerMode)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "developer_mode.txt"), "");
            }
            Start();
        }

        public string DataFile(string name) => Path.Combine(Folder, "appdata", "LocalRatingSystem", name);

        /// <summary>Starts the game anew in the same folders, as after quitting it.</summary>
        public void Start()
        {
            typeof(Run).GetField("onRunDestroyGlobal", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);
            if (Run.instance != null) UnityEngine.Object.Destroy(Run.instance.gameObject);
            foreach (var user in NetworkUser.readOnlyInstancesList.ToList()) UnityEngine.Object.Destroy(user.gameObject);
            foreach (var (field, value) in pluginStatics) field.SetValue(null, value);
            LocalUserManager.localUsersList.Clear();
            ModSettingsManager.Options.Clear();
            SteamFriends.RichPresence.Clear();
            SceneManager.LoadScene("");
            Input.heldKeys.Clear();
            Time.timeScale = 1f;
            Console.SetOut(output);
            host = new Host();
            host.Execute("set Language English");
        }

        /// <summary>Carries out the commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            int from = output.GetStringBuilder().Length;
            foreach (string command in commands) host.Execute(command);
            return output.ToString().Substring(from);
        }

        /// <summary>Sets the coins through the debug panel, which needs developer_mode.txt.</summary>
        public void SetCoins(int coins) => Do("key F10", $"type 2 {coins}", "click Set #2", "frame", "key F10", "frame");

        /// <summary>The PTS change of each run that ended, from the plug-in's log.</summary>
        public static int[] Changes(string printed) =>
            Regex.Matches(printed, @"change=(-?\d+)").Select(match => int.Parse(match.Groups[1].Value)).ToArray();
    }
}
