// Stand-in for the game (RoR2, RoR2.UI), which NuGet does not serve: the run and its end, the local
// and networked users, chat and sound, and the methods the plug-in's Harmony patches hook, kept
// out of line (NoInlining) so that a patch always takes effect. A host drives it in place of the game.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum DifficultyIndex { Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8 }

    public class GameEndingDef
    {
        public bool isWin;
    }

    public class SurvivorDef
    {
        public string displayNameToken = "";
    }

    public class Run : MonoBehaviour
    {
        public static Run? instance { get; private set; }
        public static event Action<Run>? onRunDestroyGlobal;

        public float fixedTime;
        public DifficultyIndex selectedDifficulty;
        public int stageClearCount;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGameOver(GameEndingDef gameEndingDef) { }
    }

    public class CharacterMaster
    {
        public GameObject? bodyPrefab;
    }

    public class LocalUser
    {
        public CharacterMaster? cachedMaster;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsersList = new List<LocalUser>();

        public static LocalUser? GetFirstLocalUser() => localUsersList.FirstOrDefault();
    }

    public class NetworkUser : MonoBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();

        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList => instancesList.AsReadOnly();
        public static ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList => instancesList.Where(user => user.isLocalPlayer).ToList().AsReadOnly();

        public bool isLocalPlayer;
        public string userName = "";

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);

        /// <summary>The user picks a survivor in the lobby.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef) { }
    }

    public static class Chat
    {
        public static void AddMessage(string message) => Console.WriteLine("[chat] " + message);
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            Console.WriteLine("[sound] " + soundString);
            return 0;
        }
    }
}

namespace RoR2.UI
{
    /// <summary>The game's settings panel: enabled when it opens, disabled when it closes.</summary>
    public class SettingsPanelController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable() { }
    }
}

namespace RoR2.UI.MainMenu
{
    /// <summary>The title screen's menu: started when it shows, destroyed when it goes.</summary>
    public class MainMenuController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() { }
    }
}
