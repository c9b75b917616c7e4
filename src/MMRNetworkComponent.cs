using UnityEngine;

namespace LocalRatingSystem
{
    /// <summary>
    /// A player's rating as the lobby sees it. The plug-in writes the local player's values onto its
    /// own NetworkUser every frame, and reads the other players' from theirs.
    /// </summary>
    public class MMRNetworkComponent : MonoBehaviour
    {
        public int PTS;
        public string RankName = "";
        public bool IsCalibrating;
        public int CalibrationGamesLeft;
        public float WinRate;
    }
}
