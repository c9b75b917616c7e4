/*
 * Keeps a local rating for Risk of Rain 2 runs. When a run is destroyed, OnRunEnd turns the
 * result, difficulty, stages cleared and win streak into a PTS change. It applies that change to
 * the SecureProfile, updates per-character win/loss records in a text file and appends a line to a
 * history file. Awake runs setup once: it loads character stats and textures, binds config
 * entries, registers them with Risk of Options, hooks the run-end event and applies Harmony
 * patches. Each frame, Update animates the title-screen PTS figure and copies the profile into an
 * MMRNetworkComponent, which the lobby and Tab overlays read back. OnGUI then draws the HUD,
 * panels, dialogs and toast chosen by scene and by the static open flags.
 */
using RoR2;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using System.IO;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine.SceneManagement;
using System.Linq;
using System;

namespace LocalRatingSystem
{
    /// <summary>
    /// The plugin GUID reappears, with a suffix, as the Harmony instance ID. The Risk of Options
    /// dependency makes BepInEx load that plugin first, which Awake needs because it registers
    /// options with it.
    /// </summary>
    [BepInPlugin("com.cyvinia.localratingsystem", "Local Rating System", "1.3.0")]
    [BepInDependency("com.rune580.riskofoptions")]
    public class MMRPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Number of runs that must be finished after calibration ends before the title panel's
        /// rank button offers a recalibration. It is compared against GamesPlayedAfterCalibration,
        /// which OnRunEnd raises by one for each run played outside calibration.
        /// </summary>
        private const int requiredGamesForRecalibration = 50;
        /// <summary>
        /// Length of a calibration in runs. ResetToCalibration starts a calibration with this many
        /// runs and OnRunEnd counts it down by one per run. GetRankBounds returns it as the upper
        /// bound while the profile is calibrating.
        /// </summary>
        internal const int calibrationGames = 10;
        /// <summary>
        /// Longest gap, in seconds of Time.time, between the two rank-button clicks that confirm a
        /// recalibration.
        /// </summary>
        private const float DOUBLE_CLICK_TIME = 0.4f;
        /// <summary>
        /// Number of history entries shown on each page of the history dialog.
        /// </summary>
        private const int historyPerPage = 10;

        /// <summary>
        /// Read by Update and OnGUI: the displayed PTS animates and the title panel is drawn only
        /// while this is true.
        /// </summary>
        public bool IsMainMenuActive = false;

        /// <summary>
        /// Holds PTS, streak, coins, buff tokens, calibration state and frame ownership, and every
        /// rating change goes through its setters. It is created at the start of Awake, before
        /// anything reads it.
        /// </summary>
        private SecureProfile profile = null!;
        /// <summary>
        /// Per-character records keyed by the name NormalizeCharName produces. They are loaded from
        /// charStatsPath in Awake and written back whole by SaveCharStats after each run.
        /// </summary>
        private Dictionary<string, CharStats> charStats = new Dictionary<string, CharStats>();
        private string charStatsPath = "";

        /// <summary>
        /// Layout settings bound in Awake, in screen pixels. They are read on every OnGUI pass, so
        /// moving a slider takes effect on the next frame.
        /// </summary>
        private ConfigEntry<float> posX = null!, posY = null!, boxWidth = null!, boxHeight = null!;
        private ConfigEntry<float> fontSize = null!, medalSize = null!;
        private ConfigEntry<float> hudPosX = null!, hudPosY = null!, hudMiniMedalSize = null!, hudBackgroundOpacity = null!, hudFontSize = null!;
        private ConfigEntry<float> frameOpacity = null!;
        private ConfigEntry<float> charStatsPosX = null!, charStatsPosY = null!;
        /// <summary>
        /// HUD adjustments used only while the profile is calibrating: a text offset, extra box
        /// width and a font size. A font size of 0 falls back to the normal HUD font size.
        /// </summary>
        private ConfigEntry<float> calibrationTextOffsetX = null!, calibrationTextOffsetY = null!, calibrationExtraWidth = null!, calibrationFontSizeOverride = null!;
        private ConfigEntry<bool> hideHud = null!, showHudInMenu = null!;
        private ConfigEntry<LanguageChoice> langOverride = null!;

        /// <summary>
        /// Set to true by OnGameVictory during a run. OnRunEnd counts the run as a win only if this
        /// flag is true, then clears it so the next run starts as a loss until told otherwise.
        /// </summary>
        private bool bossKilledThisRun = false;
        /// <summary>
        /// Text summary of the last finished run, rebuilt by OnRunEnd and shown by the PTS button
        /// on the title panel. It keeps its initial placeholder until a run ends in this session.
        /// </summary>
        private string lastGameStats = "Нет данных";

        /// <summary>
        /// Time of the first rank-button click; the second click must come within DOUBLE_CLICK_TIME
        /// of it to confirm.
        /// </summary>
        private float lastClickTime = 0f;
        /// <summary>
        /// True after the first rank-button click while a recalibration awaits its second click.
        /// Clicking the PTS button clears it.
        /// </summary>
        private bool awaitingConfirmation = false;

        /// <summary>
        /// Text of the toast; richText is enabled on its style, so tags such as bold in the PTS
        /// summary render.
        /// </summary>
        private string toastMessage = "";
        /// <summary>
        /// Seconds the toast has left. ShowMessage sets it to 8, DrawToast counts it down, and
        /// OnGUI draws the toast only while it is positive.
        /// </summary>
        private float toastTimer = 0f;
        /// <summary>
        /// Seconds left for the PTS colour pulse on the in-run HUD; OnRunEnd sets it to 5.
        /// </summary>
        private float ptsPulseTimer = 0f;
        /// <summary>
        /// Signed PTS change of the last run; its sign picks green or red for the HUD pulse.
        /// </summary>
        private int lastPTSChange = 0;
        /// <summary>
        /// Zero-based history page. Each draw clamps it to the page count, and it is reset to 0
        /// when the dialog is closed or the history is empty.
        /// </summary>
        private int historyPage = 0;
        /// <summary>
        /// Raw text of the debug PTS field, parsed only when its Set button is pressed.
        /// </summary>
        private string debugPtsInput = "500";
        /// <summary>
        /// Raw text of the debug coins field, parsed only when its Set button is pressed.
        /// </summary>
        private string debugCoinsInput = "1000";
        private string historyPath = "";
        private string iconsPath = "";
        /// <summary>
        /// Medal textures keyed by file name without ".png". A missing image leaves no entry, and
        /// the drawing code checks ContainsKey before using one.
        /// </summary>
        private Dictionary<string, Texture2D> medalTextures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Frame textures keyed like shopFrames; a missing image leaves no entry, so that frame is
        /// not drawn on the HUD.
        /// </summary>
        private Dictionary<string, Texture2D> frameTextures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Length of the last run in minutes, written to the log and the history line.
        /// </summary>
        private float runTimeMinutes = 0f;
        /// <summary>
        /// Shop catalogue. Each key is at once the texture file name, the frame ID stored in the
        /// profile and the name the HUD layout code matches; each value is the price in coins.
        /// </summary>
        private Dictionary<string, int> shopFrames = new Dictionary<string, int>
        {
            { "frame_green", 100 },
            { "frame_purple", 300 },
            { "frame_red", 500 },
            { "frame_rainbow", 1000 }
        };

        /// <summary>
        /// Set in Awake if a developer_mode.txt file exists in the BepInEx config folder; only its
        /// presence is checked. It enables the F10 key and the red corner button that open the
        /// debug window.
        /// </summary>
        private bool isDeveloperMode = false;

        /// <summary>
        /// Assigned at the start of Awake so other code can reach the running plugin; it stays null
        /// until then.
        /// </summary>
        public static MMRPlugin? Instance = null;

        /// <summary>
        /// Open flags for the overlay windows, read on every OnGUI pass. While IsSettingsOpen is
        /// set, the in-run HUD, the title panel and the lobby character card are hidden.
        /// </summary>
        public static bool IsSettingsOpen = false;
        public static bool IsShopOpen = false;
        public static bool IsHistoryOpen = false;
        public static bool IsDebugOpen = false;
        /// <summary>
        /// Raw character name. NormalizeCharName turns it into the charStats key, and the value
        /// "Unknown" makes callers fall back to the local master's body prefab name.
        /// </summary>
        public static string CurrentSelectedCharacter = "Unknown";

        /// <summary>
        /// PTS figure shown on the title panel, which can lag behind the profile while an animation
        /// runs; -1 means not yet set. Because it is static, it is shared by all instances of the
        /// plugin.
        /// </summary>
        private static float staticPtsDisplay = -1f;

        /// <summary>
        /// Start of the current PTS animation in realtimeSinceStartup seconds; -1 means no
        /// animation is running.
        /// </summary>
        private static float animStartTime = -1f;
        private static float animStartValue = 0f;
        private static float animTargetValue = 0f;
        /// <summary>
        /// Animation length in seconds; StartPTSAnimation sets it to 3 in the main menu and 2
        /// elsewhere.
        /// </summary>
        private static float animDuration = 2f;

        /// <summary>
        /// Styles and 1x1 textures are created lazily inside the OnGUI drawing methods, since
        /// GUI.skin can only be used during OnGUI.
        /// </summary>
        private GUIStyle hudStyle = null!, rankStyle = null!, streakStyle = null!, ptsStyle = null!, toastStyle = null!, shopStyle = null!, debugStyle = null!, debugTextFieldStyle = null!, outlineStyle = null!, charStatsStyle = null!, tabStyle = null!;
        private Texture2D darkTexture = null!, hoverTexture = null!, hudDarkTexture = null!, progressBarBgTexture = null!, progressBarFillTexture = null!, shopBgTexture = null!, debugBgTexture = null!, tabBgTexture = null!;

        private void Awake()
        {
            // Instance and profile come first, because everything below, including the initial
            // staticPtsDisplay and UpdateRichPresence, reads profile.
            Instance = this;
            profile = new SecureProfile();

            // The stats and history files live in a LocalRatingSystem folder under the user's
            // application-data directory, apart from the game and plugin folders.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LocalRatingSystem");
            charStatsPath = Path.Combine(folder, "char_stats.txt");
            historyPath = Path.Combine(folder, "LocalRatingSystem_History.txt");

            // Loading needs only charStatsPath, so it can run before any config entry is bound.
            LoadCharStats();

            // Developer mode is decided once at startup; creating the file later has no effect
            // until the next launch.
            if (File.Exists(Path.Combine(Paths.ConfigPath, "developer_mode.txt"))) isDeveloperMode = true;

            langOverride = Config.Bind<LanguageChoice>("0. UI General", "Language", LanguageChoice.Russian, "Язык интерфейса мода");
            hideHud = Config.Bind<bool>("0. UI General", "HideHUD", false, "Скрыть HUD в игре");
            showHudInMenu = Config.Bind<bool>("0. UI General", "ShowHUDInMenu", true, "Показывать HUD в главном меню");

            // Maps the enum onto the index Lang.CurrentLang uses: 0 for Russian, 1 for English, 2
            // for Chinese. Other enum values leave the current index unchanged.
            switch (langOverride.Value)
            {
                case LanguageChoice.Russian: Lang.CurrentLang = 0; break;
                case LanguageChoice.English: Lang.CurrentLang = 1; break;
                case LanguageChoice.Chinese: Lang.CurrentLang = 2; break;
            }
            // The same mapping runs again whenever the setting changes, so switching language in
            // the options menu updates text on the next frame.
            langOverride.SettingChanged += (sender, args) =>
            {
                switch (langOverride.Value)
                {
                    case LanguageChoice.Russian: Lang.CurrentLang = 0; break;
                    case LanguageChoice.English: Lang.CurrentLang = 1; break;
                    case LanguageChoice.Chinese: Lang.CurrentLang = 2; break;
                }
            };

            // Defaults are pixel positions and sizes for the title panel. They become sliders
            // further down; this code does not clamp the values it reads.
            posX = Config.Bind("1. UI Menu", "PositionX", 70f);
            posY = Config.Bind("1. UI Menu", "PositionY", 0f);
            boxWidth = Config.Bind("1. UI Menu", "Width", 374.3096f);
            boxHeight = Config.Bind("1. UI Menu", "Height", 515f);
            fontSize = Config.Bind("1. UI Menu", "FontSize", 30.33f);
            medalSize = Config.Bind("1. UI Menu", "MedalSize", 239.96f);

            hudPosX = Config.Bind("2. UI In-Game", "HudPosX", 0f);
            hudPosY = Config.Bind("2. UI In-Game", "HudPosY", 658.36f);
            hudMiniMedalSize = Config.Bind("2. UI In-Game", "HudMedalSize", 128f);
            hudBackgroundOpacity = Config.Bind("2. UI In-Game", "HudOpacity", 0f);
            hudFontSize = Config.Bind("2. UI In-Game", "HudFontSize", 23.69f);
            frameOpacity = Config.Bind("2. UI In-Game", "FrameOpacity", 1f);

            calibrationTextOffsetX = Config.Bind("2. UI In-Game", "CalibrationTextOffsetX", -26f, "Сдвиг текста калибровки по X");
            calibrationTextOffsetY = Config.Bind("2. UI In-Game", "CalibrationTextOffsetY", -4.89f, "Сдвиг текста калибровки по Y");
            calibrationExtraWidth = Config.Bind("2. UI In-Game", "CalibrationExtraWidth", 40f, "Доп. ширина HUD при калибровке");
            calibrationFontSizeOverride = Config.Bind("2. UI In-Game", "CalibrationFontSizeOverride", 23.758f, "Отдельный шрифт калибровки (0 = общий)");

            charStatsPosX = Config.Bind("3. UI Lobby", "CharStatsPosX", 1037.55f);
            charStatsPosY = Config.Bind("3. UI Lobby", "CharStatsPosY", 57.22f);

            // Medal and frame images are looked for first in an Icons folder next to the plugin
            // DLL.
            iconsPath = Path.Combine(Path.GetDirectoryName(Info.Location), "Icons");
            if (!Directory.Exists(iconsPath))
            {
                // Fallback: search every subfolder of the plugins directory and take the first
                // folder named Icons that is found. Any exception during the search is swallowed
                // and leaves iconsPath unchanged.
                try
                {
                    // Look for an "Icons" folder anywhere inside BepInEx/plugins
                    string[] foundDirs = Directory.GetDirectories(Paths.PluginPath, "Icons", SearchOption.AllDirectories);
                    if (foundDirs.Length > 0)
                    {
                        iconsPath = foundDirs[0];
                    }
                }
                catch { }
            }

            // A missing folder is only logged. LoadMedals and LoadFrames skip files that do not
            // exist, so no medals or frames get drawn.
            if (!Directory.Exists(iconsPath))
            {
                Logger.LogError("[LocalRatingSystem] CRITICAL: Icons folder not found! Checked near DLL and all plugins subfolders.");
            }
            LoadMedals();
            LoadFrames();

            // OnRunEnd fires whenever a run is destroyed, whether it was won, lost or quit.
            Run.onRunDestroyGlobal += OnRunEnd;
            // PatchAll applies every Harmony patch class found in this assembly.
            new Harmony("com.cyvinia.localratingsystem.mainmenu").PatchAll();

            // Only the first Awake seeds the static display value; after that it stays at what
            // earlier code set it to.
            if (staticPtsDisplay == -1f) staticPtsDisplay = profile.PTS;

            // Each config entry gets a control in the Risk of Options menu. Slider min and max
            // bound only the slider itself.
            ModSettingsManager.AddOption(new ChoiceOption(langOverride));
            ModSettingsManager.AddOption(new CheckBoxOption(hideHud));
            ModSettingsManager.AddOption(new CheckBoxOption(showHudInMenu));
            ModSettingsManager.AddOption(new SliderOption(posX, new SliderConfig { min = 0, max = 1920 }));
            ModSettingsManager.AddOption(new SliderOption(posY, new SliderConfig { min = 0, max = 1080 }));
            ModSettingsManager.AddOption(new SliderOption(boxWidth, new SliderConfig { min = 100, max = 800 }));
            ModSettingsManager.AddOption(new SliderOption(boxHeight, new SliderConfig { min = 100, max = 800 }));
            ModSettingsManager.AddOption(new SliderOption(fontSize, new SliderConfig { min = 10, max = 60 }));
            ModSettingsManager.AddOption(new SliderOption(medalSize, new SliderConfig { min = 50, max = 300 }));
            ModSettingsManager.AddOption(new SliderOption(hudPosX, new SliderConfig { min = 0, max = 1920 }));
            ModSettingsManager.AddOption(new SliderOption(hudPosY, new SliderConfig { min = 0, max = 1080 }));
            ModSettingsManager.AddOption(new SliderOption(hudMiniMedalSize, new SliderConfig { min = 32, max = 128 }));
            ModSettingsManager.AddOption(new SliderOption(hudBackgroundOpacity, new SliderConfig { min = 0, max = 1 }));
            ModSettingsManager.AddOption(new SliderOption(hudFontSize, new SliderConfig { min = 10, max = 40 }));
            ModSettingsManager.AddOption(new SliderOption(frameOpacity, new SliderConfig { min = 0, max = 1 }));
            ModSettingsManager.AddOption(new SliderOption(calibrationTextOffsetX, new SliderConfig { min = -200, max = 200 }));
            ModSettingsManager.AddOption(new SliderOption(calibrationTextOffsetY, new SliderConfig { min = -100, max = 100 }));
            ModSettingsManager.AddOption(new SliderOption(calibrationExtraWidth, new SliderConfig { min = 0, max = 400 }));
            ModSettingsManager.AddOption(new SliderOption(calibrationFontSizeOverride, new SliderConfig { min = 0, max = 60 }));
            ModSettingsManager.AddOption(new SliderOption(charStatsPosX, new SliderConfig { min = 0, max = 1920 }));
            ModSettingsManager.AddOption(new SliderOption(charStatsPosY, new SliderConfig { min = 0, max = 1080 }));

            // Publishes the starting rank or calibration status before any run has ended.
            UpdateRichPresence();
        }

        /// <summary>
        /// Marks the current run as a win. If this is not called before the run is destroyed,
        /// OnRunEnd records a loss.
        /// </summary>
        public void OnGameVictory()
        {
            bossKilledThisRun = true;
        }

        /// <summary>
        /// Reads lines of the form name:data and passes the data to CharStats.Parse. Lines with no
        /// colon or more than one are skipped, and a repeated name keeps the later line. Any
        /// exception stops loading silently, keeping the entries read so far. A missing file leaves
        /// the dictionary empty.
        /// </summary>
        private void LoadCharStats()
        {
            if (File.Exists(charStatsPath))
            {
                try
                {
                    string[] lines = File.ReadAllLines(charStatsPath);
                    foreach (var line in lines)
                    {
                        string[] parts = line.Split(':');
                        if (parts.Length == 2) charStats[parts[0]] = CharStats.Parse(parts[1]);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Rewrites the whole file with one name:data line per character, the format LoadCharStats
        /// reads. Errors are swallowed, so the in-memory stats stay current even when the write
        /// fails.
        /// </summary>
        private void SaveCharStats()
        {
            try { File.WriteAllLines(charStatsPath, charStats.Select(kv => kv.Key + ":" + kv.Value.ToString())); }
            catch { }
        }

        /// <summary>
        /// The names match the medalFile values GetRankInfo returns. Each PNG is decoded into a
        /// fresh texture; LoadImage resizes the 2x2 placeholder to the image's size.
        /// </summary>
        private void LoadMedals()
        {
            string[] medalNames = { "lemurian", "hunter", "heretic", "reaper", "lord", "king", "unranked" };
            foreach (string name in medalNames)
            {
                string path = Path.Combine(iconsPath, name + ".png");
                if (File.Exists(path))
                {
                    Texture2D t = new Texture2D(2, 2);
                    ImageConversion.LoadImage(t, File.ReadAllBytes(path));
                    medalTextures[name] = t;
                }
            }
        }

        /// <summary>
        /// The names match the keys of shopFrames and the frame IDs the profile stores.
        /// </summary>
        private void LoadFrames()
        {
            string[] frameNames = { "frame_green", "frame_purple", "frame_red", "frame_rainbow" };
            foreach (string name in frameNames)
            {
                string path = Path.Combine(iconsPath, name + ".png");
                if (File.Exists(path))
                {
                    Texture2D t = new Texture2D(2, 2);
                    ImageConversion.LoadImage(t, File.ReadAllBytes(path));
                    frameTextures[name] = t;
                }
            }
        }

        /// <summary>
        /// Puts the profile back into calibration with the full calibrationGames runs. It also
        /// zeroes the post-calibration count, so another recalibration again needs
        /// requiredGamesForRecalibration runs.
        /// </summary>
        private void ResetToCalibration()
        {
            profile.SetCalibrating(true, calibrationGames);
            profile.SetGamesPlayedAfterCalibration(0);
            // Snapping the display and cancelling the animation stop the title panel from
            // animating toward a value taken before the reset.
            staticPtsDisplay = profile.PTS; 
            animStartTime = -1f; 
            UpdateRichPresence();
        }

        /// <summary>
        /// Shows text as an 8-second toast. During a run, the text is also posted to the game chat.
        /// </summary>
        private void ShowMessage(string message)
        {
            toastMessage = message;
            toastTimer = 8f;
            if (RoR2.Run.instance != null)
            {
                RoR2.Chat.AddMessage(message);
            }
        }

        /// <summary>
        /// Starts an animation from the displayed value to the profile's PTS only if they differ by
        /// more than half a point. For example, a display of 1000 with a profile at 1100 animates
        /// over 3 s in the main menu and over 2 s elsewhere. Update advances it only while
        /// IsMainMenuActive.
        /// </summary>
        public void StartPTSAnimation()
        {
            if (Math.Abs(staticPtsDisplay - profile.PTS) > 0.5f)
            {
                animStartValue = staticPtsDisplay;
                animTargetValue = profile.PTS;
                animStartTime = Time.realtimeSinceStartup;
                animDuration = IsMainMenuActive ? 3.0f : 2.0f;
            }
        }

        /// <summary>
        /// Scores a finished run in four stages: it decides win or loss, computes the PTS change,
        /// updates the character's record and the profile, then logs the run and refreshes the
        /// summary, HUD pulse and rich presence. Character stats are saved before the profile
        /// changes. Buff tokens are consumed only after the change has been computed with them.
        /// </summary>
        private void OnRunEnd(Run run)
        {
            if (run == null) return;

            // fixedTime counts seconds, so dividing by 60 gives minutes; with no live run instance
            // the length is 0.
            runTimeMinutes = (Run.instance != null ? Run.instance.fixedTime : 0f) / 60f;
            // The win flag is read and then cleared, so the next run starts as a loss until
            // OnGameVictory is called.
            bool isWin = bossKilledThisRun;
            bossKilledThisRun = false;

            CharacterMaster master = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            // The selected character name comes first; only if it normalizes to "Unknown" is the
            // local master's body prefab used.
            string charName = NormalizeCharName(CurrentSelectedCharacter);
            if (charName == "Unknown" && master != null && master.bodyPrefab != null)
            {
                charName = NormalizeCharName(master.bodyPrefab.name);
            }

            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // Daily PTS restarts at 0 on the first run of a new local calendar day, before this
            // run is added to it further down.
            if (profile.LastPlayedDate != today) profile.SetDailyPTS(0, today);

            // A win starts from 10 on Easy, 25 on Normal and 40 on anything harder. A loss costs
            // 15 on Easy and 40 on every other difficulty.
            int baseAmount = (run.selectedDifficulty == DifficultyIndex.Easy) ? 10 : (run.selectedDifficulty == DifficultyIndex.Normal) ? 25 : 40;
            int baseLoss = (run.selectedDifficulty == DifficultyIndex.Easy) ? 15 : 40;

            float diffMult = 1f;
            string difficultyName = run.selectedDifficulty.ToString();
            // Difficulties past Hard scale gains and losses by 10% per level above index 2. For
            // example, index 5 gives eclipseLevel 3, diffMult 1.3 and the name "Eclipse 3".
            if (run.selectedDifficulty > DifficultyIndex.Hard)
            {
                int eclipseLevel = (int)run.selectedDifficulty - 2;
                if (eclipseLevel > 0) 
                {
                    diffMult += (eclipseLevel * 0.1f);
                    difficultyName = $"Eclipse {eclipseLevel}";
                }
            }

            float streakMult = 1f;
            int newStreak = profile.Streak;
            // A win extends the streak. A loss resets it to 0 unless a streak shield is active, in
            // which case the streak is kept.
            if (isWin) newStreak++; else { if (!profile.IsStreakShieldActive) newStreak = 0; }

            // The streak bonus starts at 4 wins: 4 gives 1.1, each further win adds 0.1 up to 1.6
            // at 9, and 10 or more gives 2.0. Streaks of 3 or less keep 1.0.
            if (newStreak >= 4 && newStreak < 10) streakMult = 1f + ((newStreak - 3) * 0.1f);
            else if (newStreak >= 10) streakMult = 2.0f;

            // Wins earn 10 extra points per full five stages cleared: 12 stages give 20, and 4
            // stages give 0.
            int stagePTS = isWin ? (run.stageClearCount / 5) * 10 : 0;
            // Worked example: a win at index 5 with a streak going from 5 to 6 and 12 stages
            // cleared gives (40 + 20) * 1.3 * 1.3 = 101.4, truncated to 101. A loss at the same
            // difficulty gives -(int)(40 * 1.3) = -52. The streak multiplier applies only to wins.
            int ptsChange = isWin ? (int)((baseAmount + stagePTS) * diffMult * streakMult) : -(int)(baseLoss * diffMult);
            // An active double-PTS buff doubles gains and losses alike; a calibration run doubles
            // again, so the 101 above would become 404.
            if (profile.IsDoublePTSActive) ptsChange *= 2;

            // Each calibration run uses up one calibration game, and calibration ends when the
            // count reaches 0. Runs played during calibration do not count toward the
            // recalibration requirement.
            if (profile.IsCalibrating)
            {
                ptsChange *= 2;
                int newCalib = profile.CalibrationGamesLeft - 1;
                profile.SetCalibrating(newCalib > 0, newCalib);
            }
            else profile.SetGamesPlayedAfterCalibration(profile.GamesPlayedAfterCalibration + 1);

            Logger.LogMessage($"[LocalRatingSystem] Run End: isWin={isWin}, change={ptsChange}, runTime={runTimeMinutes:F1} min");

            // PtsEarned adds the final change with all multipliers applied, so a character's total
            // can drop after losses.
            if (!charStats.ContainsKey(charName)) charStats[charName] = new CharStats();
            CharStats stats = charStats[charName];
            if (isWin) stats.Wins++; else stats.Losses++;
            stats.PtsEarned += ptsChange;
            SaveCharStats();

            int oldPts = profile.PTS;
            profile.AddPTS(ptsChange);

            // The level-up sound plays only when PTS rose and the rank name changed. Both lookups
            // use the calibration state as it stands after this run.
            if (oldPts < profile.PTS)
            {
                var (_, oldRank, _) = GetRankInfo(oldPts, profile.IsCalibrating);
                var (_, newRank, _) = GetRankInfo(profile.PTS, profile.IsCalibrating);
                if (oldRank != newRank)
                {
                    try { RoR2.Util.PlaySound("Play_UI_LevelUp", gameObject); } catch { }
                }
            }

            // Coins are a tenth of a positive change with integer division: +101 gives 10 and +9
            // gives 0. Losses give no coins.
            if (ptsChange > 0) profile.AddCoins(ptsChange / 10);

            profile.SetDailyPTS(profile.DailyPTS + ptsChange, today);
            // The streak is stored after the multiplier was computed from newStreak, so the win
            // being recorded already counts toward its own bonus.
            profile.SetStreak(newStreak);
            
            // Active buffs are used up once per run, whether the run was won or lost.
            if (profile.IsDoublePTSActive) profile.ConsumeDoublePTSBuff();
            if (profile.IsStreakShieldActive) profile.ConsumeStreakShieldBuff();

            // Feeds the five-second green or red pulse on the in-run HUD.
            lastPTSChange = ptsChange;
            ptsPulseTimer = 5f;
            string resultStr = isWin ? Lang.T("Win") : Lang.T("Loss");
            lastGameStats = $"{resultStr}\nИзменение: {(ptsChange > 0 ? "+" : "")}{ptsChange} (Всего: {profile.PTS})\nСложность: {difficultyName}";
            
            try
            {
                // Appends one UTF-8 line per run with timestamp, result, change, difficulty,
                // character and length. The history dialog reads this file back, newest line
                // first. Write errors are ignored.
                File.AppendAllText(historyPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {resultStr} | PTS: {(ptsChange > 0 ? "+" : "")}{ptsChange} | Сложность: {difficultyName} | Персонаж: {charName} | Время: {runTimeMinutes:F1} мин" + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch { }

            UpdateRichPresence();
        }

        /// <summary>
        /// Maps PTS to medal file, rank name and colour; calibration overrides all of it with the
        /// unranked grey. Each tier has three divisions, with 3 the lowest, and 5000 or more is
        /// King. For example, 1650 falls under 1800, giving "Hunter 2" in light blue. The
        /// thresholds must stay in step with GetRankBounds.
        /// </summary>
        private (string medalFile, string rankName, Color color) GetRankInfo(int pts, bool calibrating)
        {
            if (calibrating) return ("unranked", Lang.T("Rank_Unranked"), new Color(0.7f, 0.7f, 0.7f));
            if (pts < 750) return ("lemurian", Lang.T("Rank_Lemurian") + " 3", new Color(1f, 0.35f, 0.35f));
            if (pts < 1000) return ("lemurian", Lang.T("Rank_Lemurian") + " 2", new Color(1f, 0.35f, 0.35f));
            if (pts < 1300) return ("lemurian", Lang.T("Rank_Lemurian") + " 1", new Color(1f, 0.35f, 0.35f));
            if (pts < 1500) return ("hunter", Lang.T("Rank_Hunter") + " 3", new Color(0.3f, 0.8f, 1f));
            if (pts < 1800) return ("hunter", Lang.T("Rank_Hunter") + " 2", new Color(0.3f, 0.8f, 1f));
            if (pts < 2100) return ("hunter", Lang.T("Rank_Hunter") + " 1", new Color(0.3f, 0.8f, 1f));
            if (pts < 2400) return ("heretic", Lang.T("Rank_Heretic") + " 3", new Color(0.7f, 0.5f, 1f));
            if (pts < 2700) return ("heretic", Lang.T("Rank_Heretic") + " 2", new Color(0.7f, 0.5f, 1f));
            if (pts < 3000) return ("heretic", Lang.T("Rank_Heretic") + " 1", new Color(0.7f, 0.5f, 1f));
            if (pts < 3350) return ("reaper", Lang.T("Rank_Reaper") + " 3", new Color(0.3f, 1f, 0.3f));
            if (pts < 3700) return ("reaper", Lang.T("Rank_Reaper") + " 2", new Color(0.3f, 1f, 0.3f));
            if (pts < 4000) return ("reaper", Lang.T("Rank_Reaper") + " 1", new Color(0.3f, 1f, 0.3f));
            if (pts < 4300) return ("lord", Lang.T("Rank_Lord") + " 3", new Color(1f, 0.8f, 0.2f));
            if (pts < 4600) return ("lord", Lang.T("Rank_Lord") + " 2", new Color(1f, 0.8f, 0.2f));
            if (pts < 5000) return ("lord", Lang.T("Rank_Lord") + " 1", new Color(1f, 0.8f, 0.2f));
            return ("king", Lang.T("Rank_King"), new Color(1f, 0.2f, 0.4f));
        }

        /// <summary>
        /// Returns the PTS range of the current division, which the title panel uses for its
        /// progress bar. For example, 1650 gives (1500, 1800), so the bar is (1650 - 1500) / 300 =
        /// 50% full. Anything under 750 uses (500, 750), so values below 500 show an empty bar.
        /// King returns an empty range, so no bar is drawn.
        /// </summary>
        private (int start, int end) GetRankBounds(int pts, bool calibrating)
        {
            if (calibrating) return (0, calibrationGames);
            if (pts < 750) return (500, 750);
            if (pts < 1000) return (750, 1000);
            if (pts < 1300) return (1000, 1300);
            if (pts < 1500) return (1300, 1500);
            if (pts < 1800) return (1500, 1800);
            if (pts < 2100) return (1800, 2100);
            if (pts < 2400) return (2100, 2400);
            if (pts < 2700) return (2400, 2700);
            if (pts < 3000) return (2700, 3000);
            if (pts < 3350) return (3000, 3350);
            if (pts < 3700) return (3350, 3700);
            if (pts < 4000) return (3700, 4000);
            if (pts < 4300) return (4000, 4300);
            if (pts < 4600) return (4300, 4600);
            if (pts < 5000) return (4600, 5000);
            return (5000, 5000);
        }

        /// <summary>
        /// Sets Steam rich presence by reflection, so the plugin needs no compile-time reference to
        /// the Steamworks assembly. Type.GetType returns null when the type cannot be loaded, and
        /// the null-conditional calls then do nothing. Any exception thrown by the invoked method
        /// is swallowed.
        /// </summary>
        private void UpdateRichPresence()
        {
            try
            {
                string rankName = GetRankInfo(profile.PTS, profile.IsCalibrating).rankName;
                // While calibrating, only the calibration label is shown; otherwise the rank name
                // is shown with PTS, for example "Hunter 2 (1650 PTS)".
                string status = profile.IsCalibrating ? Lang.T("Calibration") : $"{rankName} ({profile.PTS} PTS)";
                Type? steam = Type.GetType("Steamworks.SteamFriends, Facepunch.Steamworks");
                steam?.GetMethod("SetRichPresence", new Type[] { typeof(string), typeof(string) })?.Invoke(null, new object[] { "status", status });
            }
            catch { }
        }

        private void Update()
        {
            // F10 toggles the debug window only in developer mode, checked once per frame.
            if (isDeveloperMode && Input.GetKeyDown(KeyCode.F10)) IsDebugOpen = !IsDebugOpen;

            if (IsMainMenuActive)
            {
                // A negative display value means none has been set yet, so it is seeded from the
                // profile before any animation.
                if (staticPtsDisplay < 0f) staticPtsDisplay = profile.PTS;
                // The animation runs on real time, so pausing does not stall it. SmoothStep eases
                // both ends: going from 1000 to 1100 over 3 s shows 1050 at 1.5 s. Once the
                // duration has passed, the value snaps to the target and the animation is marked
                // finished.
                if (animStartTime > 0f)
                {
                    float elapsed = Time.realtimeSinceStartup - animStartTime;
                    if (elapsed < animDuration)
                    {
                        float t = Mathf.Clamp01(elapsed / animDuration);
                        staticPtsDisplay = Mathf.Lerp(animStartValue, animTargetValue, Mathf.SmoothStep(0f, 1f, t));
                    }
                    else 
                    {
                        staticPtsDisplay = animTargetValue;
                        animStartTime = -1f;
                    }
                }
            }

            // Runs every frame, so the component always reflects the current profile and stats.
            UpdateNetworkUser();
        }

        /// <summary>
        /// Publishes the local player's rating on an MMRNetworkComponent of the first local
        /// NetworkUser, adding the component the first time. The lobby card and Tab list read the
        /// same component type from other users. The win rate is a percentage over all characters:
        /// 30 wins and 70 losses give 30, and no games give 0.
        /// </summary>
        private void UpdateNetworkUser()
        {
            if (NetworkUser.readOnlyLocalPlayersList != null && NetworkUser.readOnlyLocalPlayersList.Count > 0)
            {
                NetworkUser user = NetworkUser.readOnlyLocalPlayersList[0];
                if (user != null)
                {
                    var comp = user.GetComponent<MMRNetworkComponent>();
                    if (comp == null) comp = user.gameObject.AddComponent<MMRNetworkComponent>();
                    
                    string rankName = GetRankInfo(profile.PTS, profile.IsCalibrating).rankName;
                    comp.PTS = profile.PTS;
                    comp.RankName = rankName;
                    comp.IsCalibrating = profile.IsCalibrating;
                    comp.CalibrationGamesLeft = profile.CalibrationGamesLeft;
                    
                    int totalWins = 0;
                    int totalLosses = 0;
                    foreach (var stats in charStats.Values)
                    {
                        totalWins += stats.Wins;
                        totalLosses += stats.Losses;
                    }
                    comp.WinRate = (totalWins + totalLosses > 0) ? (float)totalWins / (totalWins + totalLosses) * 100f : 0f;
                }
            }
        }

        private void OnGUI()
        {
            // In developer mode, an invisible 30x30 button in the top-left corner toggles the
            // debug window; a half-transparent red square is drawn over it to mark the spot, and
            // the colour is restored afterwards.
            if (isDeveloperMode)
            {
                GUI.color = new Color(1f, 0f, 0f, 0.5f);
                if (GUI.Button(new Rect(0, 0, 30, 30), "", GUIStyle.none)) IsDebugOpen = !IsDebugOpen;
                GUI.DrawTexture(new Rect(0, 0, 30, 30), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // The draw order decides layering: HUD and lobby elements first, then dialogs, with
            // the toast last so it sits on top.
            bool inMenu = IsSettingsOpen;
            if (Run.instance != null && !hideHud.Value && !inMenu) DrawInGameHud();

            // The Tab list is available during a run and in the lobby scene.
            if (Run.instance != null || SceneManager.GetActiveScene().name == "lobby") DrawTabHud();

            // The title panel needs the main-menu flag, the title scene, no settings window open
            // and the ShowHUDInMenu option.
            if (IsMainMenuActive && SceneManager.GetActiveScene().name == "title" && !inMenu && showHudInMenu.Value) DrawMainMenuPanel();

            if (SceneManager.GetActiveScene().name == "lobby" && !inMenu) DrawCharStats();

            if (IsShopOpen) DrawShopMenu();
            if (IsHistoryOpen) DrawHistoryMenu();
            if (IsDebugOpen) DrawDebugMenu();

            if (toastTimer > 0f) DrawToast();
        }

        /// <summary>
        /// Builds the charStats key. It strips every "body", "_name", "-" and "_", ignoring case,
        /// then capitalises the first letter and lowercases the rest. For example, "MageBody"
        /// becomes "Mage" and "FOO_NAME" becomes "Foo". Null, empty, "Unknown" or a name that is
        /// empty after stripping gives "Unknown".
        /// </summary>
        private string NormalizeCharName(string? rawName)
        {
            if (string.IsNullOrEmpty(rawName) || rawName == "Unknown") return "Unknown";
            string clean = System.Text.RegularExpressions.Regex.Replace(rawName, @"(?i)(body|_name|-|_)", "").Trim();
            return clean.Length > 0 ? char.ToUpper(clean[0]) + clean.Substring(1).ToLower() : "Unknown";
        }

        /// <summary>
        /// Draws the lobby card for the selected character: wins, losses, win rate and PTS earned.
        /// It adds a comparison with the other players' ratings and buttons that arm owned buff
        /// tokens for the next run.
        /// </summary>
        private void DrawCharStats()
        {
            if (charStatsStyle == null)
            {
                charStatsStyle = new GUIStyle(GUI.skin.label) 
                { 
                    fontSize = 20, 
                    alignment = TextAnchor.MiddleLeft, 
                    fontStyle = FontStyle.Bold
                };
                charStatsStyle.normal.textColor = Color.white;
            }

            if (darkTexture == null)
            {
                darkTexture = new Texture2D(1, 1);
                darkTexture.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.75f));
                darkTexture.Apply();
            }

            string charName = NormalizeCharName(CurrentSelectedCharacter);
            if (charName == "Unknown")
            {
                var localUser = LocalUserManager.GetFirstLocalUser();
                if (localUser != null && localUser.cachedMaster != null && localUser.cachedMaster.bodyPrefab != null)
                {
                    charName = NormalizeCharName(localUser.cachedMaster.bodyPrefab.name);
                }
            }

            // Creates an empty record in memory so the lookup below is valid; it reaches the file
            // only when SaveCharStats next runs.
            if (!charStats.ContainsKey(charName)) charStats[charName] = new CharStats();
            
            CharStats s = charStats[charName];
            float winRate = (s.Wins + s.Losses > 0) ? (float)s.Wins / (s.Wins + s.Losses) * 100f : 0f;

            // The card grows with its content: 30 px per owned buff type, 10 px of margin if there
            // are any, and 25 px for the comparison line. With both buffs and other players
            // present, it is 170 + 30 + 30 + 10 + 25 = 265 px tall.
            float height = 170f;
            bool hasDouble = profile.DoublePTSBuffCount > 0;
            bool hasShield = profile.StreakShieldBuffCount > 0;
            if (hasDouble) height += 30f;
            if (hasShield) height += 30f;
            if (hasDouble || hasShield) height += 10f;

            int localPts = profile.PTS;
            bool hasStronger = false;
            bool hasWeaker = false;
            int onlineCount = 0;

            // Compares local PTS with every remote player that has an MMRNetworkComponent; players
            // without one are skipped. The flag names are inverted relative to the message:
            // hasStronger is set when the local player outranks someone. Equal PTS set neither
            // flag. Being above one player and below another gives the "average" message.
            if (NetworkUser.readOnlyInstancesList != null)
            {
                foreach (var user in NetworkUser.readOnlyInstancesList)
                {
                    if (user == null || user.isLocalPlayer) continue;
                    var comp = user.GetComponent<MMRNetworkComponent>();
                    if (comp != null)
                    {
                        onlineCount++;
                        if (localPts > comp.PTS) hasStronger = true;
                        if (localPts < comp.PTS) hasWeaker = true;
                    }
                }
            }

            if (onlineCount > 0) height += 25f;

            float width = 340f;
            Rect box = new Rect(charStatsPosX.Value, charStatsPosY.Value, width, height);
            GUI.DrawTexture(box, darkTexture);

            // titleStyle and the comparison style are built anew on each call; the shared
            // charStatsStyle is reset to size 18 and white each time because this code changes it.
            GUIStyle titleStyle = new GUIStyle(charStatsStyle) { fontSize = 22, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.yellow }, wordWrap = true };
            GUI.Label(new Rect(box.x + 10, box.y + 5, box.width - 20, 40), charName, titleStyle);

            charStatsStyle.fontSize = 18;
            charStatsStyle.normal.textColor = Color.white;
            GUI.Label(new Rect(box.x + 10, box.y + 55, box.width - 20, 25), $"{Lang.T("Wins")}: {s.Wins}", charStatsStyle);
            GUI.Label(new Rect(box.x + 10, box.y + 80, box.width - 20, 25), $"{Lang.T("Losses")}: {s.Losses}", charStatsStyle);
            GUI.Label(new Rect(box.x + 10, box.y + 105, box.width - 20, 25), $"{Lang.T("Winrate")}: {winRate:F1}%", charStatsStyle);
            GUI.Label(new Rect(box.x + 10, box.y + 130, box.width - 20, 25), $"PTS: {s.PtsEarned}", charStatsStyle);

            if (onlineCount > 0)
            {
                GUIStyle rankStyleLocal = new GUIStyle(charStatsStyle) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
                if (hasStronger && !hasWeaker)
                {
                    rankStyleLocal.normal.textColor = Color.green;
                    GUI.Label(new Rect(box.x + 10, box.y + 160, box.width - 20, 25), Lang.CurrentLang == 0 ? "Вы сильнее всех в лобби!" : Lang.CurrentLang == 1 ? "You are stronger than everyone!" : "你是大厅里最强的！", rankStyleLocal);
                }
                else if (hasWeaker && !hasStronger)
                {
                    rankStyleLocal.normal.textColor = Color.red;
                    GUI.Label(new Rect(box.x + 10, box.y + 160, box.width - 20, 25), Lang.CurrentLang == 0 ? "Вы слабее в лобби!" : Lang.CurrentLang == 1 ? "You are weaker in lobby!" : "你是大厅里最弱的！", rankStyleLocal);
                }
                else
                {
                    rankStyleLocal.normal.textColor = Color.yellow;
                    GUI.Label(new Rect(box.x + 10, box.y + 160, box.width - 20, 25), Lang.CurrentLang == 0 ? "Ваш ранг средний." : Lang.CurrentLang == 1 ? "Your rank is average." : "你的段位是平均水平。", rankStyleLocal);
                }
            }

            GUIStyle btnStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            btnStyle.normal.background = darkTexture;
            btnStyle.normal.textColor = Color.white;

            // Buff rows start below the comparison line when it is shown, and each row moves the
            // next down by 30 px.
            float buttonY = box.y + (onlineCount > 0 ? 185 : 160);

            if (hasDouble)
            {
                // An armed buff shows as a green label instead of a button. OnRunEnd consumes it
                // at the end of the next run, so it cannot be armed twice for one run.
                if (profile.IsDoublePTSActive)
                {
                    btnStyle.normal.textColor = Color.green;
                    GUI.Label(new Rect(box.x + 10, buttonY, box.width - 20, 25), $"{Lang.T("DoublePTS")}: {Lang.T("Active")}", btnStyle);
                }
                else
                {
                    btnStyle.normal.textColor = Color.yellow;
                    if (GUI.Button(new Rect(box.x + 10, buttonY, box.width - 20, 25), $"{Lang.T("Activate")} {Lang.T("DoublePTS")} ({profile.DoublePTSBuffCount})", btnStyle))
                    {
                        profile.SetDoublePTSActive(true);
                        ShowMessage(Lang.CurrentLang == 0 ? "Жетон двойного PTS активирован!" : Lang.CurrentLang == 1 ? "Double PTS activated!" : "双倍PTS已激活！");
                    }
                }
                buttonY += 30;
            }

            if (hasShield)
            {
                if (profile.IsStreakShieldActive)
                {
                    btnStyle.normal.textColor = Color.green;
                    GUI.Label(new Rect(box.x + 10, buttonY, box.width - 20, 25), $"{Lang.T("StreakShield")}: {Lang.T("Active")}", btnStyle);
                }
                else
                {
                    btnStyle.normal.textColor = Color.cyan;
                    if (GUI.Button(new Rect(box.x + 10, buttonY, box.width - 20, 25), $"{Lang.T("Activate")} {Lang.T("StreakShield")} ({profile.StreakShieldBuffCount})", btnStyle))
                    {
                        profile.SetStreakShieldActive(true);
                        ShowMessage(Lang.CurrentLang == 0 ? "Жетон парирования активирован!" : Lang.CurrentLang == 1 ? "Streak Shield activated!" : "连胜护盾已激活！");
                    }
                }
            }
        }

        /// <summary>
        /// Shows every user that has an MMRNetworkComponent with name, win rate, rank and PTS. It
        /// appears while Tab is held, or during a run while the game is paused with timeScale 0.
        /// The list is anchored 20 px from the right screen edge, starting 150 px from the top,
        /// with one 45 px row per user.
        /// </summary>
        private void DrawTabHud()
        {
            bool isTabPressed = Input.GetKey(KeyCode.Tab);
            bool isPaused = Time.timeScale == 0f && Run.instance != null;

            if (!isTabPressed && !isPaused) return;

            if (tabBgTexture == null)
            {
                tabBgTexture = new Texture2D(1, 1);
                tabBgTexture.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.65f));
                tabBgTexture.Apply();
            }

            if (tabStyle == null)
            {
                tabStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false
                };
                tabStyle.normal.textColor = Color.white;
            }

            float width = 360f;
            float y = 150f;

            float x = Screen.width - width - 20f;

            GUIStyle titleStyle = new GUIStyle(tabStyle) { fontSize = 16, normal = { textColor = Color.yellow }, alignment = TextAnchor.MiddleCenter };
            GUI.DrawTexture(new Rect(x - 10, y - 10, width + 20, 30), tabBgTexture);
            GUI.Label(new Rect(x, y - 5, width, 20), Lang.CurrentLang == 0 ? "Игроки в лобби (MMR)" : Lang.CurrentLang == 1 ? "Players in Lobby (MMR)" : "大厅玩家 (MMR)", titleStyle);
            y += 30f;

            if (NetworkUser.readOnlyInstancesList != null)
            {
                foreach (var user in NetworkUser.readOnlyInstancesList)
                {
                    if (user == null) continue;
                    var comp = user.GetComponent<MMRNetworkComponent>();
                    string name = user.userName ?? "Unknown";
                    
                    if (comp != null)
                    {
                        // Colours use strictly-greater thresholds: above 5000 pink, above 4000
                        // gold, above 3000 green, above 2100 purple, above 1300 blue, otherwise
                        // red. A player at 2500 is shown in purple.
                        Color ptsColor = Color.white;
                        if (comp.PTS > 5000) ptsColor = new Color(1f, 0.2f, 0.4f);
                        else if (comp.PTS > 4000) ptsColor = new Color(1f, 0.8f, 0.2f);
                        else if (comp.PTS > 3000) ptsColor = new Color(0.3f, 1f, 0.3f);
                        else if (comp.PTS > 2100) ptsColor = new Color(0.7f, 0.5f, 1f);
                        else if (comp.PTS > 1300) ptsColor = new Color(0.3f, 0.8f, 1f);
                        else ptsColor = new Color(1f, 0.35f, 0.35f);

                        GUI.DrawTexture(new Rect(x - 10, y - 2, width + 20, 45), tabBgTexture);

                        GUIStyle nameStyle = new GUIStyle(tabStyle) { normal = { textColor = Color.white } };
                        GUI.Label(new Rect(x, y, 200, 20), name, nameStyle);

                        GUIStyle winrateStyle = new GUIStyle(tabStyle) { alignment = TextAnchor.MiddleRight, normal = { textColor = Color.gray } };
                        GUI.Label(new Rect(x + 200, y, 140, 20), $"{Lang.T("Winrate")}: {comp.WinRate:F0}%", winrateStyle);

                        GUIStyle rankStyle = new GUIStyle(tabStyle) { normal = { textColor = ptsColor } };
                        GUI.Label(new Rect(x, y + 20, 200, 20), comp.RankName, rankStyle);

                        // Calibrating players show their remaining calibration games instead of
                        // PTS; the label is left out when none remain.
                        string rightText = comp.IsCalibrating ? $"{(comp.CalibrationGamesLeft > 0 ? Lang.T("Calibration") : "")}: {comp.CalibrationGamesLeft}" : $"{comp.PTS} PTS";
                        GUIStyle ptsStyle = new GUIStyle(tabStyle) { alignment = TextAnchor.MiddleRight, normal = { textColor = Color.white } };
                        GUI.Label(new Rect(x + 200, y + 20, 140, 20), rightText, ptsStyle);
                        y += 45f;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the in-run badge: a background box, an optional cosmetic frame, the rank medal,
        /// and two outlined lines of text for PTS or calibration and the streak.
        /// </summary>
        private void DrawInGameHud()
        {
            if (hudStyle == null)
            {
                hudStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                hudStyle.normal.textColor = Color.white;
            }
            if (outlineStyle == null) outlineStyle = new GUIStyle(hudStyle);

            // The calibration font override applies only while calibrating and only when above 0;
            // otherwise the normal HUD font size is used.
            float calibFontSize = (profile.IsCalibrating && calibrationFontSizeOverride.Value > 0) ? calibrationFontSizeOverride.Value : hudFontSize.Value;
            
            hudStyle.fontSize = (int)calibFontSize;
            outlineStyle.fontSize = (int)calibFontSize;

            // The background pixel is rewritten on every call so a change to the opacity slider
            // shows on the next frame.
            if (hudDarkTexture == null) hudDarkTexture = new Texture2D(1, 1);
            hudDarkTexture.SetPixel(0, 0, new Color(0f, 0f, 0f, hudBackgroundOpacity.Value));
            hudDarkTexture.Apply();

            string medalFile = GetRankInfo(profile.PTS, profile.IsCalibrating).medalFile;
            string ptsStr = profile.IsCalibrating ? $"{(profile.HasCalibratedBefore ? Lang.T("Recalibration") : Lang.T("Calibration"))}: {profile.CalibrationGamesLeft}" : $"PTS: {profile.PTS}";
            string streakStr = $"{Lang.T("Streak")}: {profile.Streak}";

            // Box size example with a 128 px medal, short text and font 23.69. The width is 8 +
            // 128 + 10 + 150 + 8 = 304, plus the calibration extra width, 344 with the default 40.
            // The height is max(128, 23.69 * 2 + 4) + 16 = 144. Text is never narrower than 150
            // px.
            float padding = 8f;
            float miniMedalSize = hudMiniMedalSize.Value;
            float ptsWidth = hudStyle.CalcSize(new GUIContent(ptsStr)).x;
            float streakWidth = hudStyle.CalcSize(new GUIContent(streakStr)).x;
            float maxTextWidth = Math.Max(Math.Max(ptsWidth, streakWidth), 150f);
            
            float extraW = profile.IsCalibrating ? calibrationExtraWidth.Value : 0f;
            float boxWidth = (padding + miniMedalSize) + 10f + maxTextWidth + padding + extraW;
            float boxHeight = Math.Max(miniMedalSize, (calibFontSize * 2f) + 4f) + (padding * 2f);
            
            Rect bgRect = new Rect(hudPosX.Value, hudPosY.Value, boxWidth, boxHeight);
            GUI.DrawTexture(bgRect, hudDarkTexture);

            // The frame is drawn before the medal and text so those sit on top. It is drawn only
            // when a frame is equipped and its texture loaded. Purple uses the default size and
            // offset; the other frames have their own.
            if (profile.EquippedFrame != "None" && profile.EquippedFrame != "" && frameTextures.ContainsKey(profile.EquippedFrame))
            {
                float fw = 194f;
                float fh = 201f;
                float offX = -19f;
                float offY = -11f;

                if (profile.EquippedFrame == "frame_green") { fw = 194.22f; fh = 200.66f; offX = -20f; offY = -10.67f; }
                else if (profile.EquippedFrame == "frame_rainbow") { fw = 194f; fh = 201f; offX = -19f; offY = -11f; }
                else if (profile.EquippedFrame == "frame_red") { fw = 194f; fh = 201f; offX = -19.24f; offY = -11f; }

                // With a 128 px medal and offX -19, the frame starts 8 + 128 - 19 = 117 px into
                // the box, around the text area. It is centred vertically in the box.
                float frameX = bgRect.x + padding + miniMedalSize + offX;
                float frameY = bgRect.y + (bgRect.height - fh) / 2f + offY;
                var frameRect = new Rect(frameX, frameY, fw, fh);

                // The frame takes its opacity from GUI.color; the previous colour is restored so
                // later drawing is unaffected.
                Color oldColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, frameOpacity.Value);
                GUI.DrawTexture(frameRect, frameTextures[profile.EquippedFrame], ScaleMode.StretchToFill);
                GUI.color = oldColor;
            }

            // The medal is centred vertically in the box; a missing texture leaves only the
            // background.
            Rect iconRect = new Rect(bgRect.x + padding, bgRect.y + (bgRect.height - miniMedalSize) / 2f, miniMedalSize, miniMedalSize);
            if (medalTextures.ContainsKey(medalFile) && medalTextures[medalFile] != null)
            {
                GUI.DrawTexture(iconRect, medalTextures[medalFile], ScaleMode.ScaleToFit);
            }

            // Text starts 10 px right of the medal, with the two-line block centred vertically.
            // Each equipped frame then nudges it by its own offset, and calibration adds the
            // configured offsets on top.
            float textX = iconRect.x + iconRect.width + 10f;
            float totalTextBlockHeight = (calibFontSize * 2f) + 4f;
            float textY = bgRect.y + (bgRect.height - totalTextBlockHeight) / 2f;

            if (profile.EquippedFrame == "frame_green") { textX += 15f; textY += -1f; }
            else if (profile.EquippedFrame == "frame_rainbow") { textX += 14f; textY += -2f; }
            else if (profile.EquippedFrame == "frame_red") { textX += 13f; textY += -5f; }
            else if (profile.EquippedFrame == "frame_purple") { textX += 15f; textY += -1f; }

            if (profile.IsCalibrating)
            {
                textX += calibrationTextOffsetX.Value;
                textY += calibrationTextOffsetY.Value;
            }

            // Each line is the truncated font size plus 4 px tall; the streak line sits directly
            // under the PTS line.
            Rect ptsRect = new Rect(textX, textY, maxTextWidth, (int)calibFontSize + 4);
            Rect streakRect = new Rect(textX, textY + (int)calibFontSize + 4, maxTextWidth, (int)calibFontSize + 4);

            Color originalColor = hudStyle.normal.textColor;
            Color currentFrameColor = Color.white;

            // The text colour follows the equipped frame. Rainbow cycles between red and blue once
            // per second of game time, and no frame leaves it white.
            if (profile.EquippedFrame == "frame_green") currentFrameColor = new Color(0.2f, 1f, 0.2f);
            else if (profile.EquippedFrame == "frame_purple") currentFrameColor = new Color(0.8f, 0.2f, 1f);
            else if (profile.EquippedFrame == "frame_red") currentFrameColor = new Color(1f, 0.2f, 0.2f);
            else if (profile.EquippedFrame == "frame_rainbow") currentFrameColor = Color.Lerp(Color.red, Color.blue, Mathf.PingPong(Time.time, 1f));

            // The outline is the same text drawn four times in black, shifted 2 px left, right, up
            // and down, before the coloured text is drawn over it.
            outlineStyle.normal.textColor = Color.black;
            
            GUI.Label(new Rect(ptsRect.x - 2, ptsRect.y, ptsRect.width, ptsRect.height), ptsStr, outlineStyle);
            GUI.Label(new Rect(ptsRect.x + 2, ptsRect.y, ptsRect.width, ptsRect.height), ptsStr, outlineStyle);
            GUI.Label(new Rect(ptsRect.x, ptsRect.y - 2, ptsRect.width, ptsRect.height), ptsStr, outlineStyle);
            GUI.Label(new Rect(ptsRect.x, ptsRect.y + 2, ptsRect.width, ptsRect.height), ptsStr, outlineStyle);

            GUI.Label(new Rect(streakRect.x - 2, streakRect.y, streakRect.width, streakRect.height), streakStr, outlineStyle);
            GUI.Label(new Rect(streakRect.x + 2, streakRect.y, streakRect.width, streakRect.height), streakStr, outlineStyle);
            GUI.Label(new Rect(streakRect.x, streakRect.y - 2, streakRect.width, streakRect.height), streakStr, outlineStyle);
            GUI.Label(new Rect(streakRect.x, streakRect.y + 2, streakRect.width, streakRect.height), streakStr, outlineStyle);

            // Inner text color
            hudStyle.normal.textColor = currentFrameColor;
            
            // The pulse follows the sign of the last change. The sine wave oscillates the colour
            // while the timer is positive; like the toast's, it counts down only while drawn, once a
            // frame.
            if (ptsPulseTimer > 0f) hudStyle.normal.textColor = Color.Lerp(currentFrameColor, lastPTSChange > 0 ? Color.green : Color.red, Mathf.Sin(ptsPulseTimer * 10f));
            if (ptsPulseTimer > 0f && Event.current.type == EventType.Repaint) ptsPulseTimer -= Time.deltaTime;
            GUI.Label(ptsRect, ptsStr, hudStyle);

            // The streak line uses the plain frame colour and has no pulse.
            hudStyle.normal.textColor = currentFrameColor;
            GUI.Label(streakRect, streakStr, hudStyle);

            // Puts back the colour the style had on entry, since this method changes it while
            // drawing.
            hudStyle.normal.textColor = originalColor;
        }

        /// <summary>
        /// Draws the title-screen panel from top to bottom: a donate button, the medal with the
        /// division progress bar, then rank, streak and PTS rows, with history and shop buttons at
        /// the bottom.
        /// </summary>
        private void DrawMainMenuPanel()
        {
            if (darkTexture == null)
            {
                darkTexture = new Texture2D(1, 1);
                darkTexture.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.75f));
                darkTexture.Apply();
            }
            if (hoverTexture == null)
            {
                hoverTexture = new Texture2D(1, 1);
                hoverTexture.SetPixel(0, 0, new Color(0.2f, 0.2f, 0.2f, 0.85f));
                hoverTexture.Apply();
            }
            if (progressBarBgTexture == null)
            {
                progressBarBgTexture = new Texture2D(1, 1);
                progressBarBgTexture.SetPixel(0, 0, new Color(0.1f, 0.1f, 0.1f, 0.9f));
                progressBarBgTexture.Apply();
            }

            // The button styles are built once with dark and hover backgrounds and no border or
            // padding. Only font size and rank colour change per frame.
            if (rankStyle == null)
            {
                rankStyle = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                rankStyle.normal.background = darkTexture;
                rankStyle.hover.background = hoverTexture;
                rankStyle.active.background = hoverTexture;
                rankStyle.border = new RectOffset(0, 0, 0, 0);
                rankStyle.padding = new RectOffset(0, 0, 0, 0);
            }

            if (streakStyle == null)
            {
                streakStyle = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                streakStyle.normal.background = darkTexture;
                streakStyle.hover.background = hoverTexture;
                streakStyle.active.background = hoverTexture;
                streakStyle.border = new RectOffset(0, 0, 0, 0);
                streakStyle.padding = new RectOffset(0, 0, 0, 0);
                streakStyle.normal.textColor = Color.white;
            }

            if (ptsStyle == null)
            {
                ptsStyle = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                ptsStyle.normal.background = darkTexture;
                ptsStyle.hover.background = hoverTexture;
                ptsStyle.active.background = hoverTexture;
                ptsStyle.border = new RectOffset(0, 0, 0, 0);
                ptsStyle.padding = new RectOffset(0, 0, 0, 0);
                ptsStyle.normal.textColor = Color.white;
            }

            if (shopStyle == null)
            {
                shopStyle = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold, fontSize = 20 };
                shopStyle.normal.background = darkTexture;
                shopStyle.hover.background = hoverTexture;
                shopStyle.active.background = hoverTexture;
                shopStyle.normal.textColor = Color.yellow;
                shopStyle.border = new RectOffset(0, 0, 0, 0);
            }

            rankStyle.fontSize = (int)fontSize.Value;
            streakStyle.fontSize = (int)fontSize.Value;
            ptsStyle.fontSize = (int)fontSize.Value;

            var (medalFile, rankName, rankColor) = GetRankInfo(profile.PTS, profile.IsCalibrating);
            rankStyle.normal.textColor = rankColor;

            // Outside calibration, the panel shows the animated staticPtsDisplay rounded to a
            // whole number rather than the profile value, so it may count up or down for a few
            // seconds after a run.
            string ptsStr = profile.IsCalibrating ? $"{(profile.HasCalibratedBefore ? Lang.T("Recalibration") : Lang.T("Calibration"))}: {profile.CalibrationGamesLeft}" : $"PTS: {Mathf.RoundToInt(staticPtsDisplay)}";

            Rect panel = new Rect(posX.Value, posY.Value, boxWidth.Value, boxHeight.Value);

            // Opens a fixed web page in the system browser.
            Rect donateBtn = new Rect(panel.x, panel.y, panel.width, 35f);
            if (GUI.Button(donateBtn, Lang.T("Donate"), shopStyle))
            {
                Application.OpenURL("https://donate.example/r/author");
            }

            float topPadding = 55f;
            // The three text rows share what is left of the panel height after the medal, the 55
            // px top area, a 20 px gap and the 80 px of bottom buttons. With the defaults, (515 -
            // 239.96 - 55 - 20 - 80) / 3 is about 40 px per row.
            float spacing = (boxHeight.Value - medalSize.Value - topPadding - 20f - 80f) / 3f;

            Rect medalRect = new Rect(panel.x + (panel.width - medalSize.Value) / 2f, panel.y + topPadding, medalSize.Value, medalSize.Value);
            GUI.DrawTexture(medalRect, darkTexture);
            if (medalTextures.ContainsKey(medalFile) && medalTextures[medalFile] != null)
            {
                GUI.DrawTexture(medalRect, medalTextures[medalFile], ScaleMode.ScaleToFit);
            }

            // Draw progress bar beneath medal
            var (barMin, barMax) = GetRankBounds(profile.PTS, profile.IsCalibrating);
            // The bar fill is the share of the current division reached, clamped to 0..1. The fill
            // texture is recoloured each frame with the rank colour.
            if (barMax > barMin)
            {
                float progress = Mathf.Clamp01((float)(profile.PTS - barMin) / (barMax - barMin));
                Rect barBg = new Rect(medalRect.x, medalRect.y + medalRect.height + 5f, medalSize.Value, 8f);
                GUI.DrawTexture(barBg, progressBarBgTexture);

                if (progressBarFillTexture == null) progressBarFillTexture = new Texture2D(1, 1);
                progressBarFillTexture.SetPixel(0, 0, rankColor);
                progressBarFillTexture.Apply();

                Rect barFill = new Rect(barBg.x, barBg.y, barBg.width * progress, barBg.height);
                GUI.DrawTexture(barFill, progressBarFillTexture);
            }

            float rankY = medalRect.y + medalRect.height + 20f;
            Rect rankRect = new Rect(panel.x, rankY, panel.width, spacing);
            Rect streakRect = new Rect(panel.x, rankY + spacing, panel.width, spacing);
            Rect ptsRect = new Rect(panel.x, rankY + spacing * 2f, panel.width, spacing);

            // The rank button leads to recalibration. While already calibrating, it only says so.
            // With too few post-calibration games, it reports how many remain. Otherwise the first
            // click arms a confirmation and a second click within 0.4 s calls ResetToCalibration.
            // A late second click restarts the timing window and keeps the confirmation armed.
            if (GUI.Button(rankRect, rankName, rankStyle))
            {
                if (profile.IsCalibrating) ShowMessage(Lang.CurrentLang == 0 ? "Калибровка уже начата." : Lang.CurrentLang == 1 ? "Calibration already started." : "定级赛已开始。");
                else if (profile.GamesPlayedAfterCalibration < requiredGamesForRecalibration) ShowMessage(Lang.CurrentLang == 0 ? $"Нужно сыграть еще {requiredGamesForRecalibration - profile.GamesPlayedAfterCalibration} игр." : Lang.CurrentLang == 1 ? $"Play {requiredGamesForRecalibration - profile.GamesPlayedAfterCalibration} more games." : $"还需进行 {requiredGamesForRecalibration - profile.GamesPlayedAfterCalibration} 场比赛。");
                else
                {
                    if (!awaitingConfirmation)
                    {
                        ShowMessage(Lang.CurrentLang == 0 ? "Двойной клик для рекалибровки." : Lang.CurrentLang == 1 ? "Double click to recalibrate." : "双击以重新定级。");
                        awaitingConfirmation = true;
                        lastClickTime = Time.time;
                    }
                    else if (Time.time - lastClickTime <= DOUBLE_CLICK_TIME)
                    {
                        ResetToCalibration();
                        awaitingConfirmation = false;
                    }
                    else { lastClickTime = Time.time; }
                }
            }

            // The streak row is a button only for its look; clicking it does nothing.
            GUI.Button(streakRect, $"{Lang.T("Streak")}: {profile.Streak}", streakStyle);

            // Shows today's PTS total with an explicit plus sign for gains, for example +50, -40
            // or 0, followed by the last run's summary. It also cancels any pending recalibration
            // confirmation.
            if (GUI.Button(ptsRect, ptsStr, ptsStyle))
            {
                awaitingConfirmation = false;
                string dailyPTSStr = profile.DailyPTS > 0 ? "+" + profile.DailyPTS : "" + profile.DailyPTS;
                string totalMsg = "<b>" + Lang.T("DailyPTSStats") + "</b>\n" +
                    "PTS: " + dailyPTSStr + "\n\n" +
                    "<b>" + Lang.T("LastGameResult") + ":</b>\n" + lastGameStats;
                ShowMessage(totalMsg);
            }

            // Both buttons sit 80 px and 40 px above the panel's bottom edge and toggle their
            // dialogs.
            Rect historyBtn = new Rect(panel.x, panel.y + panel.height - 80f, panel.width, 35f);
            if (GUI.Button(historyBtn, Lang.T("History"), shopStyle)) IsHistoryOpen = !IsHistoryOpen;

            Rect shopBtn = new Rect(panel.x, panel.y + panel.height - 40f, panel.width, 35f);
            if (GUI.Button(shopBtn, Lang.T("Shop"), shopStyle)) IsShopOpen = !IsShopOpen;
        }

        /// <summary>
        /// Shows the history file newest first, ten entries per page, in a dialog centred on screen
        /// that grows with its text. The file is read again on every call, so lines appended by
        /// OnRunEnd appear without reopening the dialog. A missing or unreadable file shows the
        /// empty-history message.
        /// </summary>
        private void DrawHistoryMenu()
        {
            if (shopBgTexture == null)
            {
                shopBgTexture = new Texture2D(1, 1);
                shopBgTexture.SetPixel(0, 0, new Color(0.1f, 0.1f, 0.1f, 0.95f));
                shopBgTexture.Apply();
            }

            GUIStyle header = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            header.normal.textColor = Color.yellow;

            GUIStyle textStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.UpperLeft, wordWrap = true };
            textStyle.normal.textColor = Color.white;

            string[] lines = Array.Empty<string>();
            if (File.Exists(historyPath))
            {
                try { lines = File.ReadAllLines(historyPath); } catch { }
            }

            string historyText = Lang.CurrentLang == 0 ? "Файл истории пуст или не найден." : Lang.CurrentLang == 1 ? "History is empty." : "历史记录为空。";
            int totalPages = 1;

            if (lines.Length > 0)
            {
                // With 23 lines there are ceil(23 / 10) = 3 pages. Page index 2 skips 20 entries
                // and shows the 3 oldest. Clamping keeps the page index valid if the file has
                // shrunk.
                var reversedLines = lines.Reverse().ToArray();
                totalPages = (int)Math.Ceiling((double)reversedLines.Length / historyPerPage);
                historyPage = Mathf.Clamp(historyPage, 0, totalPages - 1);
                var page = reversedLines.Skip(historyPage * historyPerPage).Take(historyPerPage);
                historyText = string.Join("\n\n", page);
            }
            else historyPage = 0;

            Vector2 textSize = textStyle.CalcSize(new GUIContent(historyText));
            Vector2 headerSize = header.CalcSize(new GUIContent(Lang.T("History")));

            // The dialog is at least 400x200 px and otherwise sized to the text plus margins,
            // centred on screen.
            float dialogWidth = Mathf.Max(400f, textSize.x + 60f);
            float dialogHeight = Mathf.Max(200f, textSize.y + headerSize.y + 120f);

            Rect dialog = new Rect((Screen.width - dialogWidth) / 2f, (Screen.height - dialogHeight) / 2f, dialogWidth, dialogHeight);
            GUI.DrawTexture(dialog, shopBgTexture);
            GUI.Label(new Rect(dialog.x, dialog.y + 10, dialog.width, 50), Lang.T("History"), header);
            
            GUI.Label(new Rect(dialog.x + 20, dialog.y + 70, dialog.width - 40, dialog.height - 140), historyText, textStyle);

            // Previous and next buttons appear only when such a page exists; the page counter sits
            // between them.
            if (lines.Length > 0)
            {
                if (historyPage > 0)
                {
                    if (GUI.Button(new Rect(dialog.x + 20, dialog.y + dialogHeight - 50, 100, 30), "<<", shopStyle)) historyPage--;
                }
                if (historyPage < totalPages - 1)
                {
                    if (GUI.Button(new Rect(dialog.x + dialogWidth - 120, dialog.y + dialogHeight - 50, 100, 30), ">>", shopStyle)) historyPage++;
                }
                GUI.Label(new Rect(dialog.x, dialog.y + dialogHeight - 50, dialogWidth, 30), $"{historyPage + 1} / {totalPages}", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } });
            }

            // Closing also returns to the first page for the next time the dialog opens.
            if (GUI.Button(new Rect(dialog.x + dialogWidth - 50, dialog.y + 10, 40, 40), "X"))
            {
                IsHistoryOpen = false;
                historyPage = 0;
            }
        }

        /// <summary>
        /// Shop dialog: two buff tokens at fixed prices, then one row per entry in shopFrames, and
        /// an unequip button when a frame is worn. Every purchase first checks the balance, and a
        /// shortfall only shows the no-coins message.
        /// </summary>
        private void DrawShopMenu()
        {
            if (shopBgTexture == null)
            {
                shopBgTexture = new Texture2D(1, 1);
                shopBgTexture.SetPixel(0, 0, new Color(0.1f, 0.1f, 0.1f, 0.95f));
                shopBgTexture.Apply();
            }

            float width = 500f;
            float height = 500f;
            Rect dialog = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            GUI.DrawTexture(dialog, shopBgTexture);

            GUIStyle title = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = Color.yellow;
            GUI.Label(new Rect(dialog.x, dialog.y + 10, dialog.width, 50), Lang.T("Shop"), title);

            GUIStyle coinsStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleRight };
            coinsStyle.normal.textColor = Color.yellow;
            GUI.Label(new Rect(dialog.x, dialog.y + 60, dialog.width - 20, 30), $"{Lang.T("Coins")}: {profile.Coins}", coinsStyle);

            float startY = dialog.y + 100;

            // Buying takes 100 coins and adds one double-PTS token; the token still has to be
            // armed on the lobby card.
            if (GUI.Button(new Rect(dialog.x + 20, startY, dialog.width - 40, 50), Lang.T("Buy") + " " + Lang.T("DoublePTS") + " (100)", shopStyle))
            {
                if (profile.Coins >= 100)
                {
                    profile.RemoveCoins(100);
                    profile.AddDoublePTSBuff();
                    RoR2.Util.PlaySound("Play_UI_Coin", gameObject);
                    ShowMessage(Lang.CurrentLang == 0 ? "Куплен Двойной PTS!" : Lang.CurrentLang == 1 ? "Double PTS bought!" : "已购买双倍PTS！");
                }
                else ShowMessage(Lang.T("NoCoins"));
            }
            startY += 60;

            // Buying takes 200 coins and adds one streak shield token, which is also armed on the
            // lobby card.
            if (GUI.Button(new Rect(dialog.x + 20, startY, dialog.width - 40, 50), Lang.T("Buy") + " " + Lang.T("StreakShield") + " (200)", shopStyle))
            {
                if (profile.Coins >= 200)
                {
                    profile.RemoveCoins(200);
                    profile.AddStreakShieldBuff();
                    RoR2.Util.PlaySound("Play_UI_Coin", gameObject);
                    ShowMessage(Lang.CurrentLang == 0 ? "Куплено Парирование стрика!" : Lang.CurrentLang == 1 ? "Streak Shield bought!" : "已购买连胜护盾！");
                }
                else ShowMessage(Lang.T("NoCoins"));
            }
            startY += 60;

            // Each frame row has a preview and one button whose action depends on state. An owned
            // frame is equipped for free. An unowned frame is bought, unlocked and equipped in one
            // click. The equipped frame's button is disabled.
            foreach (var kv in shopFrames)
            {
                Rect iconRect = new Rect(dialog.x + 20, startY, 50, 50);
                if (frameTextures.ContainsKey(kv.Key))
                    GUI.DrawTexture(iconRect, frameTextures[kv.Key], ScaleMode.ScaleToFit);
                else
                    GUI.DrawTexture(iconRect, darkTexture);

                Rect framesBtn = new Rect(dialog.x + 80, startY, dialog.width - 100, 50);
                bool isEquipped = profile.EquippedFrame == kv.Key;
                bool isUnlocked = profile.IsFrameUnlocked(kv.Key);
                string frameNameDisplay = kv.Key.Replace("frame_", "").ToUpper();
                string btnText = isEquipped ? 
                    Lang.T("Equipped") + ": " + frameNameDisplay : 
                    (isUnlocked ? Lang.T("Equip") + ": " + frameNameDisplay : Lang.T("Buy") + " " + frameNameDisplay + " - " + kv.Value);

                // GUI.enabled is set back to true after each row so later rows and buttons stay
                // clickable.
                if (isEquipped) GUI.enabled = false;

                if (GUI.Button(framesBtn, btnText, shopStyle))
                {
                    if (isUnlocked)
                    {
                        profile.SetFrame(kv.Key);
                        ShowMessage(Lang.T("Equipped") + ": " + frameNameDisplay);
                    }
                    else
                    {
                        if (profile.Coins >= kv.Value)
                        {
                            profile.RemoveCoins(kv.Value);
                            profile.UnlockFrame(kv.Key);
                            profile.SetFrame(kv.Key);
                            RoR2.Util.PlaySound("Play_UI_Coin", gameObject);
                            ShowMessage(Lang.T("Bought") + ": " + frameNameDisplay);
                        }
                        else ShowMessage(Lang.T("NoCoins"));
                    }
                }
                GUI.enabled = true;
                startY += 60;
            }

            // Unequipping stores "None", which both the HUD and this check treat as no frame.
            if (profile.EquippedFrame != "None" && profile.EquippedFrame != "")
            {
                if (GUI.Button(new Rect(dialog.x + 20, startY + 10, dialog.width - 40, 40), Lang.T("Unequip"), shopStyle))
                {
                    profile.SetFrame("None");
                    ShowMessage(Lang.CurrentLang == 0 ? "Рамка снята." : Lang.CurrentLang == 1 ? "Frame removed." : "边框已卸下。");
                }
            }

            if (GUI.Button(new Rect(dialog.x + width - 50, dialog.y + 10, 40, 40), "X")) IsShopOpen = false;
        }

        /// <summary>
        /// Developer-only window for editing the profile directly: ending calibration, setting PTS
        /// or coins, unlocking all frames and restarting calibration.
        /// </summary>
        private void DrawDebugMenu()
        {
            if (debugBgTexture == null)
            {
                debugBgTexture = new Texture2D(1, 1);
                debugBgTexture.SetPixel(0, 0, new Color(0.8f, 0f, 0f, 0.95f));
                debugBgTexture.Apply();
            }

            if (debugStyle == null)
            {
                debugStyle = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold, fontSize = 16, alignment = TextAnchor.MiddleCenter };
                debugStyle.normal.textColor = Color.white;
                debugStyle.normal.background = darkTexture;
                debugStyle.hover.background = hoverTexture;
                debugStyle.active.background = hoverTexture;
            }

            if (debugTextFieldStyle == null)
            {
                debugTextFieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 16, alignment = TextAnchor.MiddleLeft };
                debugTextFieldStyle.normal.textColor = Color.white;
            }

            float width = 400f;
            float height = 500f;
            Rect dialog = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            GUI.DrawTexture(dialog, debugBgTexture);

            GUIStyle title = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = Color.white;
            GUI.Label(new Rect(dialog.x, dialog.y + 10, dialog.width, 40), Lang.T("Debug"), title);

            float startY = dialog.y + 60;
            float btnHeight = 35f;
            float btnWidth = width - 40f;

            // Set Calibrate
            if (GUI.Button(new Rect(dialog.x + 20, startY, btnWidth, btnHeight), "Set Calibrate", debugStyle))
            {
                // Ends calibration at once with no games left and zeroes the post-calibration
                // count, without touching PTS.
                profile.SetCalibrating(false, 0);
                profile.SetGamesPlayedAfterCalibration(0);
                UpdateRichPresence();
            }
            startY += btnHeight + 20;

            // Set PTS
            GUI.Label(new Rect(dialog.x + 20, startY, 100, 25), "Set PTS:", debugTextFieldStyle);
            // Input is limited to 10 characters; text that does not parse as an int is ignored
            // when Set is pressed.
            debugPtsInput = GUI.TextField(new Rect(dialog.x + 120, startY, 150, 25), debugPtsInput, 10, debugTextFieldStyle);
            if (GUI.Button(new Rect(dialog.x + 280, startY, 80, 25), Lang.T("Set"), debugStyle))
            {
                if (int.TryParse(debugPtsInput, out int newPts))
                {
                    profile.SetPTS(newPts);
                    // Snapping the displayed value and cancelling the animation make the new PTS
                    // show immediately instead of animating.
                    staticPtsDisplay = profile.PTS;
                    animStartTime = -1f;
                    UpdateRichPresence();
                }
            }
            startY += btnHeight + 10;

            // Set Coins
            GUI.Label(new Rect(dialog.x + 20, startY, 100, 25), Lang.T("Set") + " Coins:", debugTextFieldStyle);
            debugCoinsInput = GUI.TextField(new Rect(dialog.x + 120, startY, 150, 25), debugCoinsInput, 10, debugTextFieldStyle);
            if (GUI.Button(new Rect(dialog.x + 280, startY, 80, 25), Lang.T("Set"), debugStyle))
            {
                if (int.TryParse(debugCoinsInput, out int newCoins))
                {
                    profile.SetCoins(newCoins);
                }
            }
            startY += btnHeight + 20;

            // Unlock all frames
            if (GUI.Button(new Rect(dialog.x + 20, startY, btnWidth, btnHeight), Lang.CurrentLang == 0 ? "Разблокировать все рамки" : Lang.CurrentLang == 1 ? "Unlock all frames" : "解锁所有边框", debugStyle))
            {
                // Unlocks every shop frame without charging coins or equipping any.
                foreach (var kv in shopFrames)
                {
                    profile.UnlockFrame(kv.Key);
                }
                ShowMessage(Lang.CurrentLang == 0 ? "Все разблокировано!" : Lang.CurrentLang == 1 ? "All unlocked!" : "全部已解锁！");
            }
            startY += btnHeight + 10;

            // Reset calibration
            if (GUI.Button(new Rect(dialog.x + 20, startY, btnWidth, btnHeight), Lang.T("ResetCalibration"), debugStyle))
            {
                ResetToCalibration();
            }
            startY += btnHeight + 10;

            // Close
            if (GUI.Button(new Rect(dialog.x + 20, startY, btnWidth, btnHeight), Lang.T("Close") + " (F10)", debugStyle)) IsDebugOpen = false;
            // The X in the corner closes the window just like the Close button.
            if (GUI.Button(new Rect(dialog.x + width - 50, dialog.y + 10, 40, 40), "X")) IsDebugOpen = false;
        }

        private void DrawToast()
        {
            if (toastStyle == null)
            {
                toastStyle = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = true };
                toastStyle.normal.textColor = Color.yellow;
                toastStyle.normal.background = darkTexture;
            }
            // The toast counts down only while it is drawn, so its 8 s lifetime is measured in
            // frames actually rendered: once a frame, in the Repaint event.
            if (Event.current.type == EventType.Repaint) toastTimer -= Time.deltaTime;
            
            // The box is at least 200x50 px and otherwise sized to the text plus margins, centred
            // horizontally with its top 250 px above the bottom of the screen.
            Vector2 textSize = toastStyle.CalcSize(new GUIContent(toastMessage));
            float dialogWidth = Mathf.Max(200f, textSize.x + 60f);
            float dialogHeight = Mathf.Max(50f, textSize.y + 40f);
            Rect dialog = new Rect((Screen.width - dialogWidth) / 2f, (Screen.height - 250), dialogWidth, dialogHeight);
            
            // A low GUI.depth is set for the toast label and then reset to 0.
            GUI.depth = -1000;
            GUI.Label(dialog, toastMessage, toastStyle);
            GUI.depth = 0;
        }
    }
}
