/*
 * Holds the rating state in properties that only its own methods change, and each of those methods
 * rewrites the whole file after its change. Save writes every value as a Key=value line in a fixed
 * order and appends a Hash line computed over the salt and those lines. Load runs once, from the
 * constructor, recomputes that hash and reads the values back only when it matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LocalRatingSystem
{
    /// <summary>
    /// The player's rating, coins, buffs and frames. Every change is saved at once to profile.dat in
    /// ApplicationData/LocalRatingSystem, a folder it creates. The file ends with a hash of its
    /// values; a file whose hash does not match is not trusted, and the profile starts new.
    /// </summary>
    public class SecureProfile
    {
        /// <summary>
        /// Put in front of the values before hashing, so changing it makes every file saved before
        /// fail the check.
        /// </summary>
        private const string HashSalt = "LocalRatingSystem.SecureProfile";

        private readonly string path;
        /// <summary>
        /// A set, so unlocking a frame twice keeps one entry; names are saved joined by commas, so
        /// a name must hold no comma or line break.
        /// </summary>
        private readonly HashSet<string> unlockedFrames = new HashSet<string>();

        /// <summary>
        /// Defaults for a new profile; Load replaces them only from a file that passes the check.
        /// </summary>
        public int PTS { get; private set; } = 1000;
        public int Coins { get; private set; }
        public int Streak { get; private set; }
        public bool IsCalibrating { get; private set; } = true;
        public int CalibrationGamesLeft { get; private set; } = MMRPlugin.calibrationGames;
        public int GamesPlayedAfterCalibration { get; private set; }
        public bool HasCalibratedBefore { get; private set; }
        public int DailyPTS { get; private set; }
        public string LastPlayedDate { get; private set; } = "";
        public int DoublePTSBuffCount { get; private set; }
        public bool IsDoublePTSActive { get; private set; }
        public int StreakShieldBuffCount { get; private set; }
        public bool IsStreakShieldActive { get; private set; }
        public string EquippedFrame { get; private set; } = "None";

        public SecureProfile()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LocalRatingSystem");
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, "profile.dat");
            Load();
        }

        /// <summary>Ending calibration marks the profile as calibrated before.</summary>
        public void SetCalibrating(bool calibrating, int gamesLeft)
        {
            IsCalibrating = calibrating;
            CalibrationGamesLeft = gamesLeft;
            // Only ending calibration touches HasCalibratedBefore, so once true it stays true even
            // when calibration starts again.
            if (!calibrating) HasCalibratedBefore = true;
            Save();
        }

        public void SetGamesPlayedAfterCalibration(int games) { GamesPlayedAfterCalibration = games; Save(); }
        public void SetDailyPTS(int pts, string date) { DailyPTS = pts; LastPlayedDate = date; Save(); }
        /// <summary>
        /// No bounds are kept: adding -50 to 30 PTS gives -20, and RemoveCoins(5) on 3 coins gives
        /// -2, so a caller must check the balance first.
        /// </summary>
        public void AddPTS(int amount) { PTS += amount; Save(); }
        public void SetPTS(int pts) { PTS = pts; Save(); }
        public void AddCoins(int amount) { Coins += amount; Save(); }
        public void RemoveCoins(int amount) { Coins -= amount; Save(); }
        public void SetCoins(int coins) { Coins = coins; Save(); }
        public void SetStreak(int streak) { Streak = streak; Save(); }

        public void AddDoublePTSBuff() { DoublePTSBuffCount++; Save(); }
        public void SetDoublePTSActive(bool active) { IsDoublePTSActive = active; Save(); }
        /// <summary>A used buff is gone, and the next one must be activated again.</summary>
        public void ConsumeDoublePTSBuff() { DoublePTSBuffCount--; IsDoublePTSActive = false; Save(); }
        public void AddStreakShieldBuff() { StreakShieldBuffCount++; Save(); }
        public void SetStreakShieldActive(bool active) { IsStreakShieldActive = active; Save(); }
        public void ConsumeStreakShieldBuff() { StreakShieldBuffCount--; IsStreakShieldActive = false; Save(); }

        public bool IsFrameUnlocked(string frame) => unlockedFrames.Contains(frame);
        public void UnlockFrame(string frame) { unlockedFrames.Add(frame); Save(); }
        public void SetFrame(string frame) { EquippedFrame = frame; Save(); }

        /// <summary>
        /// Bools are written as True or False, which bool.Parse reads back; a value holding a line
        /// break would split into a line Load cannot read.
        /// </summary>
        private string Values() => string.Join("\n",
            "PTS=" + PTS, "Coins=" + Coins, "Streak=" + Streak,
            "IsCalibrating=" + IsCalibrating, "CalibrationGamesLeft=" + CalibrationGamesLeft,
            "GamesPlayedAfterCalibration=" + GamesPlayedAfterCalibration, "HasCalibratedBefore=" + HasCalibratedBefore,
            "DailyPTS=" + DailyPTS, "LastPlayedDate=" + LastPlayedDate,
            "DoublePTSBuffCount=" + DoublePTSBuffCount, "IsDoublePTSActive=" + IsDoublePTSActive,
            "StreakShieldBuffCount=" + StreakShieldBuffCount, "IsStreakShieldActive=" + IsStreakShieldActive,
            "EquippedFrame=" + EquippedFrame, "UnlockedFrames=" + string.Join(",", unlockedFrames));

        /// <summary>
        /// SHA-256 over the UTF-8 bytes of salt and values, as 64 upper-case hex digits.
        /// </summary>
        private static string Hash(string values) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(HashSalt + values)));

        private void Save()
        {
            string values = Values();
            // The Hash line comes last, after a newline, which is what Load's LastIndexOf looks
            // for.
            File.WriteAllText(path, values + "\nHash=" + Hash(values));
        }

        private void Load()
        {
            if (!File.Exists(path)) return;
            string text = File.ReadAllText(path);
            int hashAt = text.LastIndexOf("\nHash=", StringComparison.Ordinal);
            // Returns with the defaults when there is no Hash line or the hex differs, case
            // included; the text before it must be exactly what Values gave, so any edited or
            // extra line fails, while Trim lets a trailing newline pass.
            if (hashAt < 0 || text.Substring(hashAt + "\nHash=".Length).Trim() != Hash(text.Substring(0, hashAt))) return;

            // Each line splits at its first '=' only, so a value may hold '='; a line without '=',
            // a repeated key or a missing key below throws out of the constructor.
            var v = text.Substring(0, hashAt).Split('\n').Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
            PTS = int.Parse(v["PTS"]);
            Coins = int.Parse(v["Coins"]);
            Streak = int.Parse(v["Streak"]);
            IsCalibrating = bool.Parse(v["IsCalibrating"]);
            CalibrationGamesLeft = int.Parse(v["CalibrationGamesLeft"]);
            GamesPlayedAfterCalibration = int.Parse(v["GamesPlayedAfterCalibration"]);
            HasCalibratedBefore = bool.Parse(v["HasCalibratedBefore"]);
            DailyPTS = int.Parse(v["DailyPTS"]);
            LastPlayedDate = v["LastPlayedDate"];
            DoublePTSBuffCount = int.Parse(v["DoublePTSBuffCount"]);
            IsDoublePTSActive = bool.Parse(v["IsDoublePTSActive"]);
            StreakShieldBuffCount = int.Parse(v["StreakShieldBuffCount"]);
            IsStreakShieldActive = bool.Parse(v["IsStreakShieldActive"]);
            EquippedFrame = v["EquippedFrame"];
            // RemoveEmptyEntries turns an empty list, saved as UnlockedFrames=, into no frames
            // instead of one empty name.
            unlockedFrames.UnionWith(v["UnlockedFrames"].Split(',', StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
