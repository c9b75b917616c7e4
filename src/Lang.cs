/*
 * Maps each text key to three translations and returns the one in the column chosen by
 * CurrentLang, so text fetched through T switches language when that one static field changes.
 */
using System.Collections.Generic;

namespace LocalRatingSystem
{
    /// <summary>
    /// Each member's number, 0 to 2, is the column index of its language, so casting a choice to
    /// int gives the value for CurrentLang; reordering the members or the arrays breaks that match.
    /// </summary>
    public enum LanguageChoice { Russian, English, Chinese }

    /// <summary>
    /// The interface text. CurrentLang picks the column: 0 Russian, 1 English, 2 Chinese, the same
    /// order as the inline strings in MMRPlugin.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Shared by all callers and not checked: a value outside 0 to 2 makes T throw
        /// IndexOutOfRangeException for every known key, while unknown keys still come back
        /// unchanged.
        /// </summary>
        public static int CurrentLang = 0;

        /// <summary>
        /// Keys match case-sensitively and each array needs all three columns in order; with
        /// CurrentLang 1, T("Rank_Hunter") gives "Hunter" but T("rank_hunter") gives "rank_hunter",
        /// and a null key makes TryGetValue throw.
        /// </summary>
        private static readonly Dictionary<string, string[]> texts = new Dictionary<string, string[]>
        {
            { "Win", new[] { "Победа", "Victory", "胜利" } },
            { "Loss", new[] { "Поражение", "Defeat", "失败" } },
            { "Wins", new[] { "Победы", "Wins", "胜场" } },
            { "Losses", new[] { "Поражения", "Losses", "负场" } },
            { "Winrate", new[] { "Винрейт", "Winrate", "胜率" } },
            { "Streak", new[] { "Серия", "Streak", "连胜" } },
            { "Calibration", new[] { "Калибровка", "Calibration", "定级赛" } },
            { "Recalibration", new[] { "Рекалибровка", "Recalibration", "重新定级" } },
            { "Rank_Unranked", new[] { "Без ранга", "Unranked", "未定级" } },
            { "Rank_Lemurian", new[] { "Лемуриец", "Lemurian", "蜥蜴人" } },
            { "Rank_Hunter", new[] { "Охотник", "Hunter", "猎人" } },
            { "Rank_Heretic", new[] { "Еретик", "Heretic", "异端者" } },
            { "Rank_Reaper", new[] { "Жнец", "Reaper", "收割者" } },
            { "Rank_Lord", new[] { "Лорд", "Lord", "领主" } },
            { "Rank_King", new[] { "Король", "King", "国王" } },
            { "Donate", new[] { "Поддержать автора", "Donate", "捐助" } },
            { "History", new[] { "История", "History", "历史记录" } },
            { "Shop", new[] { "Магазин", "Shop", "商店" } },
            { "Coins", new[] { "Монеты", "Coins", "金币" } },
            { "Buy", new[] { "Купить", "Buy", "购买" } },
            { "Bought", new[] { "Куплено", "Bought", "已购买" } },
            { "NoCoins", new[] { "Недостаточно монет!", "Not enough coins!", "金币不足！" } },
            { "DoublePTS", new[] { "Двойной PTS", "Double PTS", "双倍PTS" } },
            { "StreakShield", new[] { "Парирование стрика", "Streak Shield", "连胜护盾" } },
            { "Activate", new[] { "Активировать", "Activate", "激活" } },
            { "Active", new[] { "Активен", "Active", "已激活" } },
            { "Equip", new[] { "Надеть", "Equip", "装备" } },
            { "Equipped", new[] { "Надето", "Equipped", "已装备" } },
            { "Unequip", new[] { "Снять рамку", "Unequip", "卸下边框" } },
            { "DailyPTSStats", new[] { "PTS за сегодня", "Today's PTS", "今日PTS" } },
            { "LastGameResult", new[] { "Последняя игра", "Last game", "上一局" } },
            { "Debug", new[] { "Отладка", "Debug", "调试" } },
            { "Set", new[] { "Задать", "Set", "设置" } },
            { "ResetCalibration", new[] { "Сбросить калибровку", "Reset calibration", "重置定级" } },
            { "Close", new[] { "Закрыть", "Close", "关闭" } },
        };

        /// <summary>The text for the key in the current language; an unknown key is returned as it is.</summary>
        public static string T(string key) => texts.TryGetValue(key, out var text) ? text[CurrentLang] : key;
    }
}
