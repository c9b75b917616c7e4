/*
 * Checks the rules behind the jobs: PTS per difficulty, stage count and result, streak bonuses,
 * shields, the rank tier boundaries and the progress bar, and the lobby comparison. It also covers
 * character keys, the parsing of char_stats.txt, rejection of a tampered profile, the
 * developer-mode gate and the colour pulse. Each test drives a fresh Game through host commands,
 * then reads the logged changes, the drawn GUI or the data files.
 */
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace LocalRatingSystem.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        // A calibrating profile doubles every change.
        [Theory]
        [InlineData("Easy", 0, "win", 20)]
        [InlineData("Easy", 0, "lose", -30)]
        [InlineData("Normal", 12, "win", 90)]
        [InlineData("Hard", 12, "lose", -80)]
        [InlineData("Eclipse3", 0, "win", 104)]
        [InlineData("Eclipse3", 0, "lose", -104)]
        public void PtsChange_FollowsDifficultyStagesAndResult(string difficulty, int stages, string result, int change)
        {
            var game = new Game();
            // Each row runs one game, so the result is a single logged change. Eclipse3 gives the
            // same size of change, 104, for a win and for a loss.
            Assert.Equal(new[] { change }, Game.Changes(game.Do($"run {difficulty}", $"stages {stages}", result, "end")));
        }

        [Fact]
        public void Streak_MultipliesFromTheFourthWinAndDoublesFromTheTenth_CalibrationEndsAfterTen()
        {
            var game = new Game();
            int[] changes = Enumerable.Range(0, 11).SelectMany(_ => Game.Changes(game.Do("run Normal", "win", "end"))).ToArray();
            // Ten calibrating wins, then one after calibration. The eleventh is 50 because the
            // streak still doubles once calibration no longer does.
            Assert.Equal(new[] { 50, 50, 50, 54, 60, 64, 70, 74, 80, 100, 50 }, changes);
            string hud = game.Do("scene stage1", "run Normal", "frame");
            // The changes add up to 702 on top of 1000, and the streak reaches 11.
            Assert.Contains("label: PTS: 1702", hud);
            Assert.Contains("label: Streak: 11", hud);
        }

        [Fact]
        public void StreakShield_KeepsTheStreakOnALossAndIsUsedUp()
        {
            var game = new Game(developerMode: true);
            game.Do("run Normal", "win", "end", "scene title", "click Shop", "frame");
            game.SetCoins(200);
            game.Do("click Buy Streak Shield (200)", "frame", "click X", "frame", "scene lobby", "frame");
            game.Do("click Activate Streak Shield (1)", "frame", "run Normal", "lose", "end");
            // With the shield active, the loss leaves the streak from the earlier win at 1.
            Assert.Contains("button: Streak: 1", game.Do("scene title", "frame"));
            game.Do("scene lobby", "time 10", "frame");
            // The shield is used up: after ten seconds the lobby no longer lists it, and the next
            // loss resets the streak to 0.
            Assert.DoesNotContain("Streak Shield", game.Do("frame"));
            game.Do("run Normal", "lose", "end");
            Assert.Contains("button: Streak: 0", game.Do("scene title", "frame"));
        }

        [Fact]
        public void RankTiers_BoundaryBelongsToTheHigherTier_AndTheBarFillsWithinIt()
        {
            var game = new Game(developerMode: true);
            game.Do("key F10", "click Set Calibrate", "frame", "scene title");
            float Bar() => GUI.Drawn.Where(item => item.Kind == "texture" && item.Rect.height == 8f).Last().Rect.width;

            Assert.Contains("button: Lemurian 2", game.Do("type 1 999", "click Set", "frame", "frame"));
            // At 999 the rank is Lemurian 2, and the 8-pixel-high bar fills 249/250 of its full
            // 239.96-pixel width.
            Assert.Equal(239.96f * 249 / 250, Bar(), 2);
            Assert.Contains("button: Lemurian 1", game.Do("type 1 1000", "click Set", "frame", "frame"));
            // Exactly 1000 belongs to Lemurian 1, with an empty bar.
            Assert.Equal(0f, Bar());
            Assert.Contains("button: King", game.Do("type 1 5000", "click Set", "frame", "frame"));
            // At 5000 the King tier is reached, and no progress bar is drawn at all.
            Assert.DoesNotContain(GUI.Drawn, item => item.Rect.height == 8f);
        }

        [Fact]
        public void RankUp_PlaysTheLevelUpSoundOnlyWhenATierIsCrossed()
        {
            var game = new Game(developerMode: true);
            game.Do("key F10", "click Set Calibrate", "frame", "type 1 990", "click Set", "frame");
            // From 990, a +25 Normal win moves into the 1000 tier and plays the sound. The next
            // win, from 1015 to 1040, stays inside the tier and plays none.
            Assert.Contains("[sound] Play_UI_LevelUp", game.Do("run Normal", "win", "end"));
            Assert.DoesNotContain("Play_UI_LevelUp", game.Do("run Normal", "win", "end"));
        }

        [Theory]
        [InlineData(new[] { 900 }, "You are stronger than everyone!")]
        [InlineData(new[] { 1100 }, "You are weaker in lobby!")]
        [InlineData(new[] { 1000 }, "Your rank is average.")]
        [InlineData(new[] { 900, 1100 }, "Your rank is average.")]
        public void LobbyComparison_WeighsTheOtherPlayers(int[] others, string message)
        {
            var game = new Game();
            foreach (int pts in others) game.Do($"player P{pts} {pts} 50 Rank");
            // Two others at 900 and 1100 get the same message as one other at 1000.
            Assert.Contains($"label: {message}", game.Do("scene lobby", "frame"));
        }

        [Fact]
        public void CharacterName_BodyPrefabAndDisplayTokenShareOneKey()
        {
            var game = new Game();
            // The first local user is given a master whose body prefab is named "CommandoBody".
            // The run is then stored under the same "Commando" key that COMMANDO_BODY_NAME shows
            // in the lobby.
            LocalUserManager.GetFirstLocalUser()!.cachedMaster = new CharacterMaster { bodyPrefab = new GameObject("CommandoBody") };
            game.Do("run Normal", "win", "end");
            Assert.Equal("Commando:1,0,50", File.ReadAllText(game.DataFile("char_stats.txt")).Trim());
            Assert.Contains("label: Wins: 1", game.Do("pick COMMANDO_BODY_NAME", "scene lobby", "frame"));
        }

        [Fact]
        public void CharStats_LinesThatDoNotSplitInTwoAreSkipped()
        {
            var game = new Game();
            // "Bandit:1:2" splits into three parts at ':', so it is skipped on load and is absent
            // when char_stats.txt is written again.
            File.WriteAllText(game.DataFile("char_stats.txt"), "Commando:2,1,40\nBandit:1:2\n");
            game.Start();
            Assert.Contains("label: Losses: 1", game.Do("pick COMMANDO_BODY_NAME", "scene lobby", "frame"));
            game.Do("run Normal", "lose", "end");
            Assert.DoesNotContain("Bandit", File.ReadAllText(game.DataFile("char_stats.txt")));
        }

        [Fact]
        public void Profile_ATamperedFileIsNotTrusted()
        {
            var game = new Game();
            game.Do("run Normal", "win", "end");
            string path = game.DataFile("profile.dat");
            // One win leaves 5 coins. Editing that number makes the loaded profile fall back to a
            // fresh one, with calibration at 10 and no coins.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Coins=5", "Coins=5000"));
            game.Start();
            string menu = game.Do("scene title", "click Shop", "frame");
            Assert.Contains("button: Calibration: 10", menu);
            Assert.Contains("label: Coins: 0", menu);
        }

        [Fact]
        public void DebugPanel_IsAbsentWithoutTheMarkerFile()
        {
            var game = new Game();
            string frame = game.Do("key F10", "frame");
            Assert.DoesNotContain("Debug", frame);
            // Without developer mode, F10 draws no debug panel and no button with empty text.
            Assert.DoesNotContain("button: \n", frame);
        }

        [Fact]
        public void Pulse_FollowsAChangeAndFadesWhileTheHudIsDrawn()
        {
            var game = new Game();
            game.Do("run Normal", "win", "end", "scene stage1", "run Normal");
            Color PtsColor(float seconds)
            {
                game.Do($"time {seconds}", "frame");
                return GUI.Drawn.Last(item => item.Text == "Calibration: 9").Color;
            }
            // The first call lets 2.9 seconds pass after the run started. The next one, at zero
            // seconds, still finds the red channel below 1.
            PtsColor(2.9f);
            Assert.True(PtsColor(0f).r < 1f);
            // Within ten frames of 0.05 seconds, one colour has full green with red below 1.
            Assert.Contains(Enumerable.Range(0, 10).Select(_ => PtsColor(0.05f)), color => color.g == 1f && color.r < 1f);
            PtsColor(5f);
            // Five seconds later, the rating text is plain white again.
            Assert.Equal(Color.white, PtsColor(0f));
        }
    }
}
