namespace LocalRatingSystem
{
    /// <summary>
    /// One character's results. ToString gives "wins,losses,pts", with no ':', since the stats file
    /// keeps each character as "name:stats"; Parse reads it back.
    /// </summary>
    public class CharStats
    {
        public int Wins;
        public int Losses;
        public int PtsEarned;

        public override string ToString() => $"{Wins},{Losses},{PtsEarned}";

        /// <summary>A part that is missing or not a number reads as 0.</summary>
        public static CharStats Parse(string text)
        {
            string[] parts = text.Split(',');
            int Part(int index) => index < parts.Length && int.TryParse(parts[index], out int value) ? value : 0;
            return new CharStats { Wins = Part(0), Losses = Part(1), PtsEarned = Part(2) };
        }
    }
}
