// Stand-in for Facepunch.Steamworks, Steam's client library, which is not served here: it keeps
// the rich presence values it is given and prints each one, instead of sending it to Steam.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamFriends
    {
        public static readonly Dictionary<string, string> RichPresence = new Dictionary<string, string>();

        public static bool SetRichPresence(string key, string value)
        {
            RichPresence[key] = value;
            Console.WriteLine($"[rich presence] {key} = {value}");
            return true;
        }
    }
}
