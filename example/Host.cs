// The example host: it does the part of BepInEx and the game for the plug-in. It creates the
// plug-in's GameObject as BepInEx does, carries out one command at a time and prints what each
// frame drew; the stand-ins print chat messages, sounds, opened URLs, log lines and rich presence.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RiskOfOptions;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LocalRatingSystem.Example
{
    public sealed class Host
    {
        private readonly GameObject pluginObject;
        private readonly NetworkUser localUser;
        private GameObject? mainMenu, settingsPanel;
        private float timeSinceFrame;

        public Host()
        {
            // The game has been running for a second when BepInEx loads the plug-in.
            Time.realtimeSinceStartup = Time.time = 1f;
            LocalUserManager.localUsersList.Add(new LocalUser());
            localUser = AddUser("Player", isLocalPlayer: true);
            pluginObject = new GameObject("LocalRatingSystem");
            pluginObject.AddComponent<MMRPlugin>();
        }

        public void Execute(string line)
        {
            string[] words = line.Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "scene": LoadScene(rest); break;
                case "settings" when rest == "open": settingsPanel ??= AddObject<SettingsPanelController>("SettingsPanel").gameObject; break;
                case "settings" when rest == "close": Destroy(ref settingsPanel); break;
                case "pick": localUser.SetSurvivorPreferenceClient(new SurvivorDef { displayNameToken = rest }); break;
                case "player": AddRemotePlayer(rest.Split(' ', 4)); break;
                case "run": AddObject<Run>("Run").selectedDifficulty = Enum.Parse<DifficultyIndex>(rest, true); break;
                case "stages": CurrentRun().stageClearCount = int.Parse(rest); break;
                case "time": PassTime(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "win": CurrentRun().BeginGameOver(new GameEndingDef { isWin = true }); break;
                case "lose": CurrentRun().BeginGameOver(new GameEndingDef { isWin = false }); break;
                case "end": Object.Destroy(CurrentRun().gameObject); break;
                case "key": Input.pressedKeys.Add(Enum.Parse<KeyCode>(rest, true)); break;
                case "hold": Input.heldKeys.Add(Enum.Parse<KeyCode>(rest, true)); break;
                case "release": Input.heldKeys.Remove(Enum.Parse<KeyCode>(rest, true)); break;
                case "pause": Time.timeScale = rest == "on" ? 0f : 1f; break;
                case "click": Click(rest); break;
                case "type": TypeInto(rest.Split(' ', 2)); break;
                case "set": ChangeSetting(rest.Split(' ', 2)); break;
                case "frame": Frame(); break;
                default: throw new ArgumentException($"unknown command: {line.Trim()}");
            }
        }

        private static T AddObject<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();

        private static void Destroy(ref GameObject? gameObject)
        {
            if (gameObject != null) Object.Destroy(gameObject);
            gameObject = null;
        }

        private static Run CurrentRun() => Run.instance ?? throw new InvalidOperationException("no run: start one with run DIFFICULTY");

        private static NetworkUser AddUser(string userName, bool isLocalPlayer)
        {
            var user = AddObject<NetworkUser>("NetworkUser");
            user.userName = userName;
            user.isLocalPlayer = isLocalPlayer;
            return user;
        }

        /// <summary>The title scene shows the main menu; any other scene makes it go.</summary>
        private void LoadScene(string sceneName)
        {
            Destroy(ref mainMenu);
            SceneManager.LoadScene(sceneName);
            if (sceneName != "title") return;
            mainMenu = AddObject<MainMenuController>("MainMenu").gameObject;
            mainMenu.SendMessage("Start");
        }

        /// <summary>NAME PTS WINRATE RANK...: the values the player's own plug-in published.</summary>
        private static void AddRemotePlayer(string[] args)
        {
            if (args.Length < 4) throw new ArgumentException("usage: player NAME PTS WINRATE RANK...");
            var rating = AddUser(args[0], isLocalPlayer: false).gameObject.AddComponent<MMRNetworkComponent>();
            rating.PTS = int.Parse(args[1]);
            rating.WinRate = float.Parse(args[2], CultureInfo.InvariantCulture);
            rating.RankName = args[3];
        }

        private void PassTime(float seconds)
        {
            Time.realtimeSinceStartup += seconds;
            Time.time += seconds * Time.timeScale;
            timeSinceFrame += seconds * Time.timeScale;
            if (Run.instance != null) Run.instance.fixedTime += seconds * Time.timeScale;
        }

        /// <summary>CAPTION, or CAPTION #N for the N-th button of that caption, is clicked in the next frame.</summary>
        private static void Click(string caption)
        {
            var numbered = Regex.Match(caption, @"^(.*) #(\d+)$");
            GUI.ClickCaption = numbered.Success ? numbered.Groups[1].Value : caption;
            GUI.ClickOccurrence = numbered.Success ? int.Parse(numbered.Groups[2].Value) : 1;
        }

        /// <summary>N TEXT: TEXT goes into the N-th text field (from 1) of the next frame.</summary>
        private static void TypeInto(string[] args) => GUI.Typed[int.Parse(args[0]) - 1] = args.Length > 1 ? args[1] : "";

        /// <summary>KEY VALUE: the setting with that config key changes through the settings menu.</summary>
        private static void ChangeSetting(string[] args)
        {
            var option = ModSettingsManager.Options.FirstOrDefault(o => o.ConfigEntry.Definition.Key == args[0])
                ?? throw new ArgumentException($"no setting {args[0]}");
            option.ConfigEntry.SetSerializedValue(args.Length > 1 ? args[1] : "");
        }

        /// <summary>
        /// One frame as the engine runs it: Update, then OnGUI once for the Layout event and once
        /// for Repaint; then what Repaint drew.
        /// </summary>
        private void Frame()
        {
            Time.deltaTime = timeSinceFrame;
            timeSinceFrame = 0f;
            pluginObject.SendMessage("Update");
            foreach (var eventType in new[] { EventType.Layout, EventType.Repaint })
            {
                GUI.Drawn.Clear();
                Event.current.type = eventType;
                pluginObject.SendMessage("OnGUI");
            }

            string? previous = null;
            int repeats = 0;
            foreach (string drawn in GUI.Drawn.Select(item => $"  {item.Kind}: {item.Text.Replace("\n", "\n    ")}").Append(""))
            {
                if (drawn == previous) { repeats++; continue; }
                if (previous != null) Console.WriteLine(repeats > 1 ? $"{previous} (x{repeats})" : previous);
                previous = drawn;
                repeats = 1;
            }
            if (GUI.ClickCaption != null) Console.WriteLine($"  no button \"{GUI.ClickCaption}\" to click in this frame");

            GUI.ClickCaption = null;
            GUI.Typed.Clear();
            Input.pressedKeys.Clear();
        }
    }
}
