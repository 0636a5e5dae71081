// Stand-in for the game's base classes and platform layer (Il2CppScheduleOne.DevUtilities,
// .Platform, .State, .AvatarFramework, Il2Cpp.SteamManager): singletons, Steam start-up and the
// game's own Steam login and friends check.
using System.Text;
using Il2CppSteamworks;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        public virtual void Awake() => Instance = (T)this;
    }

    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        public virtual void Awake() => Instance = (T)this;
    }

    /// <summary>The local player's own instance of a component every player has.</summary>
    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; internal set; }
    }
}

namespace Il2CppScheduleOne.State
{
    public class MonoState : MonoBehaviour { }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Platform
{
    public class SteamSessionAuthTicket
    {
        public ulong SteamId { get; set; }
        public byte[] Ticket { get; set; }

        /// <summary>The ticket Steam issues to a user for a login.</summary>
        public static SteamSessionAuthTicket Of(ulong owner, ulong claimed) =>
            new SteamSessionAuthTicket { SteamId = claimed, Ticket = Encoding.ASCII.GetBytes("ticket:" + owner) };
    }

    public static class PlatformAuth
    {
        public static EBeginAuthSessionResult BeginAuthSession(SteamSessionAuthTicket ticket) =>
            SteamUser.BeginAuthSession(ticket.Ticket, ticket.Ticket.Length, new CSteamID(ticket.SteamId));

        public static void EndAuthSession(CSteamID steamId) => SteamUser.EndAuthSession(steamId);
    }

    public class PlatformFriends
    {
        /// <summary>The game only lets the host's Steam friends into its games.</summary>
        public static bool IsLocalPlayerFriendsWith(ulong steamId) =>
            SteamFriends.HasFriend(new CSteamID(steamId), EFriendFlags.k_EFriendFlagImmediate);
    }
}

namespace Il2Cpp
{
    public class SteamManager : MonoBehaviour
    {
        public static bool Initialized { get; private set; }

        public void Awake() => Initialized = SteamAPI.IsSteamRunning();

        public void Update()
        {
            if (Initialized) SteamAPI.RunCallbacks();
        }
    }
}
