using System.IO;
using System.Linq;
using RiskOfOptions;
using Steamworks;
using UnityEngine;
using Xunit;

namespace LocalRatingSystem.Tests
{
    /// <summary>One test a job, through the example host.</summary>
    public class JobTests
    {
        [Fact]
        public void Load_RegistersSettingsLoadsIconsAndProfile()
        {
            var game = new Game();
            // Merely starting the game registers 21 settings and creates the folder that holds
            // profile.dat.
            Assert.Equal(21, ModSettingsManager.Options.Count);
            Assert.True(Directory.Exists(Path.GetDirectoryName(game.DataFile("profile.dat"))));
            string menu = game.Do("scene title", "frame");
            Assert.Contains("texture: 128x128", menu);
            Assert.Contains("button: Calibration: 10", menu);
        }

        [Fact]
        public void Language_SwitchesAtOnce()
        {
            var game = new Game();
            Assert.Contains("button: Unranked", game.Do("scene title", "frame"));
            Assert.Contains("button: Без ранга", game.Do("set Language Russian", "frame"));
            Assert.Contains("button: 未定级", game.Do("set Language Chinese", "frame"));
        }

        [Fact]
        public void RunResult_UpdatesProfileStatsAndHistory()
        {
            var game = new Game();
            // A Normal win at twelve stages is worth +90 while the profile is still calibrating,
            // so the plug-in's log holds exactly one change. It is stored in char_stats.txt as
            // "Commando:1,0,90".
            Assert.Equal(new[] { 90 }, Game.Changes(game.Do("pick COMMANDO_BODY_NAME", "run Normal", "stages 12", "time 600", "win", "end")));
            Assert.Equal("Commando:1,0,90", File.ReadAllText(game.DataFile("char_stats.txt")).Trim());
            Assert.Contains("Victory | PTS: +90 | Сложность: Normal | Персонаж: Commando | Время: 10.0 мин", File.ReadAllText(game.DataFile("LocalRatingSystem_History.txt")));
            string menu = game.Do("scene title", "click Shop", "frame");
            Assert.Contains("button: Streak: 1", menu);
            // One finished run lowers the calibration count from 10 to 9 and adds one to the
            // streak.
            Assert.Contains("button: Calibration: 9", menu);
            Assert.Contains("label: Coins: 9", menu);
        }

        [Fact]
        public void Victory_OnlyAWinningEndingWins()
        {
            var game = new Game();
            Assert.Contains("isWin=False", game.Do("run Normal", "lose", "end"));
            Assert.Contains("isWin=True", game.Do("run Normal", "win", "end"));
            // A run that ends with neither "win" nor "lose" still counts as a loss.
            Assert.Contains("isWin=False", game.Do("run Normal", "end"));
        }

        [Fact]
        public void Calibration_TenGamesThenRecalibrationAfterFifty()
        {
            var game = new Game();
            for (int i = 0; i < 10; i++) game.Do("run Easy", "lose", "end");
            game.Do("scene title", "frame");
            // The rank button is the second button drawn on the title screen, and its text changes
            // as games are played, so it is read again before each click.
            string rank = GUI.Drawn.Where(item => item.Kind == "button").ElementAt(1).Text;
            Assert.Contains("Play 50 more games.", game.Do($"click {rank}", "frame"));
            for (int i = 0; i < 50; i++) game.Do("run Easy", "win", "end");
            game.Do("frame");
            rank = GUI.Drawn.Where(item => item.Kind == "button").ElementAt(1).Text;
            Assert.Contains("Double click to recalibrate.", game.Do($"click {rank}", "frame"));
            // The first click after the fifty extra games shows a prompt, and a second click
            // restarts calibration at 10.
            Assert.Contains("button: Recalibration: 10", game.Do($"click {rank}", "frame", "frame"));
        }

        [Fact]
        public void InGameHud_ShowsRatingInTheFramesColourUnlessSettingsAreOpen()
        {
            var game = new Game(developerMode: true);
            // The GREEN frame can only be equipped once all frames are unlocked through the debug
            // panel, which needs developer mode.
            game.Do("key F10", "click Unlock all frames", "frame", "key F10", "frame");
            game.Do("scene title", "click Shop", "frame", "click Equip: GREEN", "frame", "click X", "frame");
            game.Do("scene stage1", "run Normal", "frame");
            var ptsLabels = GUI.Drawn.Where(item => item.Text == "Calibration: 10").ToList();
            Assert.Equal(5, ptsLabels.Count);
            // The same rating text is drawn five times. Only the last of them carries the equipped
            // frame's green colour.
            Assert.Equal(new Color(0.2f, 1f, 0.2f), ptsLabels[4].Color);
            Assert.Contains(GUI.Drawn, item => item.Text == "194x201");
            Assert.Contains(GUI.Drawn, item => item.Text == "128x128");
            Assert.DoesNotContain("Calibration: 10", game.Do("settings open", "frame"));
            Assert.Contains("Calibration: 10", game.Do("settings close", "frame"));
        }

        [Fact]
        public void MainMenu_CountsPtsAndAnswersItsButtons()
        {
            var game = new Game(developerMode: true);
            // "Set Calibrate" ends calibration at 1000 PTS, so the following Normal win counts +25
            // without doubling.
            game.Do("key F10", "click Set Calibrate", "frame", "key F10", "frame");
            game.Do("run Normal", "win", "end", "scene title");
            Assert.Contains("button: PTS: 1000", game.Do("frame"));
            // The menu counts up to the new total over time: 1.5 seconds in, it shows 1000 + 12
            // (half of 25, rounded down), and after 3 seconds it shows 1025.
            Assert.Contains("button: PTS: 1012", game.Do("time 1.5", "frame"));
            Assert.Contains("button: PTS: 1025", game.Do("time 1.5", "frame"));
            Assert.Contains("PTS: +25", game.Do("click PTS: 1025", "frame"));
            Assert.Contains("[url] https://donate.example/r/author", game.Do("click Donate", "frame"));
        }

        [Fact]
        public void History_PagesNewestFirst()
        {
            var game = new Game();
            Assert.Contains("History is empty.", game.Do("scene title", "click History", "frame"));
            for (int i = 0; i < 11; i++) game.Do("run Easy", "lose", "end");
            game.Do("run Hard", "win", "end", "frame");
            string[] Page() => GUI.Drawn.Single(item => item.Text.Contains("Сложность")).Text.Split("\n\n");
            // Twelve runs give pages of 10 and 2. The first page starts with the last run, the
            // Hard victory.
            Assert.Equal(10, Page().Length);
            Assert.Contains("Victory", Page()[0]);
            // Each page click is followed by two frames, so the page label and the drawn entries
            // both show the new page.
            Assert.Contains("label: 2 / 2", game.Do("click >>", "frame", "frame"));
            Assert.Equal(2, Page().Length);
            Assert.Contains("label: 1 / 2", game.Do("click <<", "frame", "frame"));
        }

        [Fact]
        public void Shop_SellsBuffsAndFrames()
        {
            var game = new Game(developerMode: true);
            Assert.Contains("Not enough coins!", game.Do("scene title", "click Shop", "frame", "click Buy Double PTS (100)", "frame"));
            game.Do("time 5", "frame");
            // Seven seconds after the failed purchase, the warning is still printed.
            Assert.Contains("Not enough coins!", game.Do("time 2", "frame"));
            game.SetCoins(1000);
            game.Do("click Buy Double PTS (100)", "frame", "click Buy Streak Shield (200)", "frame", "click Buy GREEN - 100", "frame");
            string shop = game.Do("frame");
            // 1000 coins minus 100 for Double PTS, 200 for Streak Shield and 100 for the GREEN
            // frame leaves 600.
            Assert.Contains("label: Coins: 600", shop);
            Assert.Contains("button: Equipped: GREEN", shop);
            Assert.Contains("button: Equip: GREEN", game.Do("click Unequip", "frame", "frame"));
        }

        [Fact]
        public void LobbyPanel_ShowsSurvivorStatsComparisonAndBuffs()
        {
            var game = new Game(developerMode: true);
            game.Do("scene title", "click Shop", "frame");
            game.SetCoins(100);
            game.Do("click Buy Double PTS (100)", "frame", "click X", "frame");
            // The lobby player Bob, with 2000 PTS, outranks a fresh profile, so the comparison
            // message is "weaker".
            string lobby = game.Do("pick HUNTRESS_BODY_NAME", "scene lobby", "player Bob 2000 50 Hunter 2", "frame");
            Assert.Contains("label: Huntress", lobby);
            Assert.Contains("You are weaker in lobby!", lobby);
            Assert.Contains("label: Double PTS: Active", game.Do("click Activate Double PTS (1)", "frame", "frame"));
            // The loss is counted while Double PTS is active, which gives a single change of -160.
            Assert.Equal(new[] { -160 }, Game.Changes(game.Do("run Normal", "lose", "end")));
            game.Do("time 10", "frame");
            lobby = game.Do("frame");
            Assert.Contains("label: Losses: 1", lobby);
            Assert.Contains("label: Winrate: 0.0%", lobby);
            Assert.Contains("label: PTS: -160", lobby);
            // Ten seconds after the run, the lobby panel shows the loss in Huntress's own
            // statistics, and Double PTS no longer appears because it was used up.
            Assert.DoesNotContain("Double PTS", lobby);
        }

        [Fact]
        public void RatingBoard_ShowsEveryPlayerWithTabOrPause()
        {
            var game = new Game();
            game.Do("player Bob 2000 55 Hunter 2", "scene lobby");
            // The rating board is not drawn in the lobby until Tab is held.
            Assert.DoesNotContain("Players in Lobby", game.Do("frame"));
            string board = game.Do("hold Tab", "frame");
            foreach (string label in new[] { "Player", "Unranked", "Calibration: 10", "Winrate: 0%", "Bob", "Hunter 2", "2000 PTS", "Winrate: 55%" })
                Assert.Contains($"label: {label}\n", board);
            // Outside the lobby, pausing during a run also brings up the board with its heading.
            Assert.Contains("Players in Lobby (MMR)", game.Do("release Tab", "scene stage1", "run Normal", "pause on", "frame"));
        }

        [Fact]
        public void DebugPanel_SetsValuesAndResetsCalibration()
        {
            var game = new Game(developerMode: true);
            Assert.Contains("label: Debug", game.Do("key F10", "frame"));
            // "type 1 2500" fills the first text field, and "Set" then applies it as the PTS. At
            // 2500 PTS the rank reads "Heretic 2".
            game.Do("click Set Calibrate", "frame", "type 1 2500", "click Set", "frame", "click Unlock all frames", "frame");
            game.Do("click Close (F10)", "frame");
            Assert.DoesNotContain("label: Debug", game.Do("frame"));
            game.SetCoins(777);
            string menu = game.Do("scene title", "click Shop", "frame");
            Assert.Contains("button: Heretic 2", menu);
            Assert.Contains("label: Coins: 777", menu);
            Assert.Contains("button: Equip: RAINBOW", menu);
            // In developer mode there is a button with empty text, and a bare "click" presses it,
            // which reopens the closed debug panel.
            Assert.Contains("label: Debug", game.Do("click", "frame"));
            Assert.Contains("button: Recalibration: 10", game.Do("click Reset calibration", "frame", "frame"));
        }

        [Fact]
        public void RichPresence_ShowsRankOrCalibration()
        {
            var game = new Game(developerMode: true);
            Assert.Equal("Калибровка", SteamFriends.RichPresence["status"]);
            game.Do("key F10", "click Set Calibrate", "frame");
            // Rich presence is set as soon as the game starts, and it is updated as soon as the
            // debug panel sets the rank, before any scene change.
            Assert.Equal("Lemurian 1 (1000 PTS)", SteamFriends.RichPresence["status"]);
        }

        [Fact]
        public void LayoutSettings_MoveSizeAndHide()
        {
            var game = new Game();
            game.Do("set PositionX 300", "set MedalSize 100", "scene title", "frame");
            Assert.Equal(300f, GUI.Drawn.First(item => item.Text == "Donate").Rect.x);
            // MedalSize sets the drawn width of the 128x128 medal texture.
            Assert.Equal(100f, GUI.Drawn.First(item => item.Text == "128x128").Rect.width);
            Assert.DoesNotContain("Donate", game.Do("set ShowHUDInMenu false", "frame"));
            game.Do("scene stage1", "run Normal", "set HudPosX 250", "frame");
            Assert.Equal(250f, GUI.Drawn.First(item => item.Kind == "texture").Rect.x);
            // HudPosX moves the first texture drawn during a run, and HideHUD removes the rating
            // text from the frame.
            Assert.DoesNotContain("Calibration", game.Do("set HideHUD true", "frame"));
        }

        [Fact]
        public void Profile_IsKeptBetweenSessions()
        {
            var game = new Game();
            game.Do("run Normal", "win", "end");
            // Start resets every static before the host is restarted, so a streak and calibration
            // count that survive it can only have come from the saved profile.
            game.Start();
            string menu = game.Do("scene title", "frame");
            Assert.Contains("button: Calibration: 9", menu);
            Assert.Contains("button: Streak: 1", menu);
        }
    }
}
