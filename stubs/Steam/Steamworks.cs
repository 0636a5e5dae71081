// Stand-in for Steamworks (Il2CppSteamworks) and the Steam client behind it: this machine's user,
// their friends with names, states and avatars, lobbies with owner, members, member limit, type,
// data and chat, auth sessions and connection pings, all in process (StandIns.Steam).
// Callbacks are delivered on the next frame, when the game runs Steam's callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandIns;

namespace Il2CppSteamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) => m_SteamID = id;
        public bool Equals(CSteamID o) => m_SteamID == o.m_SteamID;
        public override bool Equals(object o) => o is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
    }

    public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
    {
        public uint m_HSteamNetConnection;
        public HSteamNetConnection(uint value) => m_HSteamNetConnection = value;
        public bool Equals(HSteamNetConnection o) => m_HSteamNetConnection == o.m_HSteamNetConnection;
        public override bool Equals(object o) => o is HSteamNetConnection h && Equals(h);
        public override int GetHashCode() => (int)m_HSteamNetConnection;
    }

    public struct AppId_t { public uint m_AppId; }

    public struct CGameID
    {
        public ulong m_GameID;
        public CGameID(AppId_t app) => m_GameID = app.m_AppId;
        public AppId_t AppID() => new AppId_t { m_AppId = (uint)(m_GameID & 0xFFFFFF) };
    }

    public struct FriendGameInfo_t { public CGameID m_gameID; }

    public struct SteamAPICall_t { public ulong m_SteamAPICall; }

    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby, m_ulSteamIDUserChanged;
        public uint m_rgfChatMemberStateChange;
    }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby, m_ulSteamIDUser;
        public uint m_iChatID;
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public int m_nPing;
        public Il2CppStructArray<uint> reserved;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t { public Il2CppStructArray<uint> reserved; }

    public enum EResult { k_EResultNone = 0, k_EResultOK = 1, k_EResultFail = 2, k_EResultNoConnection = 3 }
    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2, k_ELobbyTypeInvisible = 3 }
    public enum EChatMemberStateChange { k_EChatMemberStateChangeEntered = 1, k_EChatMemberStateChangeLeft = 2, k_EChatMemberStateChangeDisconnected = 4, k_EChatMemberStateChangeKicked = 8, k_EChatMemberStateChangeBanned = 16 }
    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseNotAllowed = 3, k_EChatRoomEnterResponseFull = 4, k_EChatRoomEnterResponseError = 5 }
    public enum EChatEntryType { k_EChatEntryTypeInvalid = 0, k_EChatEntryTypeChatMsg = 1 }
    public enum EFriendFlags { k_EFriendFlagNone = 0, k_EFriendFlagImmediate = 4, k_EFriendFlagAll = 0xFFFF }
    public enum EPersonaState { k_EPersonaStateOffline = 0, k_EPersonaStateOnline = 1, k_EPersonaStateBusy = 2, k_EPersonaStateAway = 3 }
    public enum EBeginAuthSessionResult { k_EBeginAuthSessionResultOK = 0, k_EBeginAuthSessionResultInvalidTicket = 1, k_EBeginAuthSessionResultDuplicateRequest = 2 }

    public static class SteamAPI
    {
        public static bool IsSteamRunning() => Steam.Running;
        public static void RunCallbacks() => Steam.RunCallbacks();
    }

    public static class SteamUser
    {
        public static bool BLoggedOn() => Steam.Running && Steam.LoggedOn;

        public static CSteamID GetSteamID()
        {
            Steam.Require();
            return new CSteamID(Steam.LocalId);
        }

        /// <summary>A ticket is good for the Steam ID it was issued to, and one session per ID at a time.</summary>
        public static EBeginAuthSessionResult BeginAuthSession(byte[] pAuthTicket, int cbAuthTicket, CSteamID steamID)
        {
            Steam.Require();
            // Steam checks a ticket with its servers and later posts ValidateAuthTicketResponse_t;
            // this stub decides at once from the bytes and posts no callback.
            if (Encoding.ASCII.GetString(pAuthTicket, 0, cbAuthTicket) != "ticket:" + steamID.m_SteamID)
                return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
            if (!Steam.AuthSessions.Add(steamID.m_SteamID)) return EBeginAuthSessionResult.k_EBeginAuthSessionResultDuplicateRequest;
            return EBeginAuthSessionResult.k_EBeginAuthSessionResultOK;
        }

        public static void EndAuthSession(CSteamID steamID) => Steam.AuthSessions.Remove(steamID.m_SteamID);
    }

    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => Steam.CreateLobby(eLobbyType, cMaxMembers);
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => Steam.EnterLobby(steamIDLobby.m_SteamID);
        public static void LeaveLobby(CSteamID steamIDLobby) => Steam.Leave(steamIDLobby.m_SteamID, Steam.LocalId);

        /// <summary>
        /// This stub answers for any lobby in Lobbies, while Steam gives the owner and members only
        /// to a user who is in the lobby.
        /// </summary>
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => new CSteamID(Steam.Find(steamIDLobby)?.Owner ?? 0);
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Steam.Find(steamIDLobby)?.Members.Count ?? 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            var l = Steam.Find(steamIDLobby);
            return new CSteamID(l != null && iMember >= 0 && iMember < l.Members.Count ? l.Members[iMember] : 0);
        }

        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType)
        {
            var l = Steam.Owned(steamIDLobby);
            if (l == null) return false;
            l.Type = eLobbyType;
            Steam.Print($"lobby {l.Id} type now {eLobbyType}");
            return true;
        }

        /// <summary>Steam takes 1 to 250 members; fewer than are already in is refused.</summary>
        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            var l = Steam.Owned(steamIDLobby);
            if (l == null || cMaxMembers < 1 || cMaxMembers > 250 || cMaxMembers < l.Members.Count) return false;
            l.Limit = cMaxMembers;
            Steam.Print($"lobby {l.Id} member limit now {cMaxMembers}");
            return true;
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => Steam.Find(steamIDLobby)?.Limit ?? 0;

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            var l = Steam.Owned(steamIDLobby);
            if (l == null) return false;
            // Unlike Steam, setting data here posts no LobbyDataUpdate_t to the members.
            l.Data[pchKey] = pchValue;
            return true;
        }

        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, Il2CppStructArray<byte> pvMsgBody, int cubMsgBody)
        {
            var l = Steam.Find(steamIDLobby);
            if (l == null || !l.Members.Contains(Steam.LocalId)) return false;
            // Bodies of any length are kept here, while Steam refuses chat messages over 4 KB.
            Steam.Chat(l, Steam.LocalId, pvMsgBody.Take(cubMsgBody).ToArray());
            return true;
        }

        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser,
            Il2CppStructArray<byte> pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            var l = Steam.Find(steamIDLobby);
            pSteamIDUser = default;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
            if (l == null || iChatID < 0 || iChatID >= l.Chat.Count) return 0;
            var (sender, body) = l.Chat[iChatID];
            pSteamIDUser = new CSteamID(sender);
            peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
            int n = Math.Min(Math.Min(body.Length, cubData), pvData.Length);
            for (int i = 0; i < n; i++) pvData[i] = body[i];
            return n;
        }
    }

    public static class SteamFriends
    {
        /// <summary>
        /// The flags are ignored here, as in HasFriend and GetFriendByIndex, so every user marked
        /// Friend counts, while Steam filters by them.
        /// </summary>
        public static int GetFriendCount(EFriendFlags iFriendFlags) => Steam.FriendList().Count;
        public static bool HasFriend(CSteamID steamIDFriend, EFriendFlags iFriendFlags) =>
            Steam.Users.TryGetValue(steamIDFriend.m_SteamID, out var u) && u.Friend;
        /// <summary>
        /// An index out of range throws here, where Steam returns an invalid ID.
        /// </summary>
        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) => new CSteamID(Steam.FriendList()[iFriend].Id);

        public static EPersonaState GetFriendPersonaState(CSteamID steamIDFriend) =>
            Steam.Users.TryGetValue(steamIDFriend.m_SteamID, out var u) ? u.State : EPersonaState.k_EPersonaStateOffline;

        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, ref FriendGameInfo_t pFriendGameInfo)
        {
            if (!Steam.Users.TryGetValue(steamIDFriend.m_SteamID, out var u) || !u.Playing) return false;
            pFriendGameInfo.m_gameID = new CGameID(new AppId_t { m_AppId = Steam.AppId });
            return true;
        }

        public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
            Steam.Users.TryGetValue(steamIDFriend.m_SteamID, out var u) ? u.Name : "[unknown]";

        /// <summary>0 until the user's information has been asked for.</summary>
        public static int GetMediumFriendAvatar(CSteamID steamIDFriend) =>
            Steam.Users.TryGetValue(steamIDFriend.m_SteamID, out var u) && u.InfoLoaded ? Steam.AvatarHandle(u.Id) : 0;

        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
        {
            // Steam returns true when it has to fetch the data and later posts
            // PersonaStateChange_t, and false when the data is already there; here the result is
            // true for every known user, the data is ready at once and nothing is posted.
            if (!Steam.Users.TryGetValue(steamIDUser.m_SteamID, out var u)) return false;
            u.InfoLoaded = true;
            return true;
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => new AppId_t { m_AppId = Steam.AppId };

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            bool ok = Steam.Avatar(iImage) != 0;
            pnWidth = pnHeight = ok ? Steam.AvatarSize : 0u;
            return ok;
        }

        /// <summary>A 64x64 RGBA picture made from the user's Steam ID: 8x8 blocks in two colours.</summary>
        public static bool GetImageRGBA(int iImage, Il2CppStructArray<byte> pubDest, int nDestBufferSize)
        {
            ulong id = Steam.Avatar(iImage);
            int size = (int)(Steam.AvatarSize * Steam.AvatarSize * 4);
            if (id == 0 || nDestBufferSize < size || pubDest.Length < size) return false;
            ulong h = id * 0x9E3779B97F4A7C15UL;
            byte[] fg = { (byte)(h >> 8), (byte)(h >> 16), (byte)(h >> 24) }, bg = { 40, 40, 40 };
            for (int y = 0; y < Steam.AvatarSize; y++)
                for (int x = 0; x < Steam.AvatarSize; x++)
                {
                    int bx = Math.Min(x / 8, 7 - x / 8), by = y / 8;
                    byte[] c = ((h >> (bx * 8 + by)) & 1) == 1 ? fg : bg;
                    int at = (int)((y * Steam.AvatarSize + x) * 4);
                    pubDest[at] = c[0]; pubDest[at + 1] = c[1]; pubDest[at + 2] = c[2]; pubDest[at + 3] = 255;
                }
            return true;
        }
    }

    public static class SteamNetworkingSockets
    {
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus,
            int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            // Only the ping is filled in; nLanes, pLanes and the other quality figures Steam
            // reports are left as passed.
            if (!Steam.Pings.TryGetValue(hConn.m_HSteamNetConnection, out int ping)) return EResult.k_EResultNoConnection;
            pStatus.m_nPing = ping;
            return EResult.k_EResultOK;
        }
    }
}

namespace StandIns
{
    using Il2CppSteamworks;

    /// <summary>The Steam client and the other machines as Steam sees them.</summary>
    public static class Steam
    {
        public sealed class User
        {
            public ulong Id;
            public string Name = "";
            public bool Friend, Playing, InfoLoaded;
            public EPersonaState State = EPersonaState.k_EPersonaStateOnline;
        }

        public sealed class Lobby
        {
            public ulong Id, Owner;
            public ELobbyType Type;
            public int Limit;
            public readonly List<ulong> Members = new List<ulong>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly List<(ulong Sender, byte[] Body)> Chat = new List<(ulong, byte[])>();
        }

        public const uint AvatarSize = 64;
        public static uint AppId = 480;
        public static ulong LocalId = 76561198000000001;
        public static bool Running = true, LoggedOn = true;
        /// <summary>What Steam answers a lobby creation with; null: it never answers.</summary>
        public static EResult? CreateLobbyResult = EResult.k_EResultOK;

        public static readonly Dictionary<ulong, User> Users = new Dictionary<ulong, User>
        {
            [LocalId] = new User { Id = LocalId, Name = "Host" },
        };
        public static readonly Dictionary<ulong, Lobby> Lobbies = new Dictionary<ulong, Lobby>();
        public static readonly HashSet<ulong> AuthSessions = new HashSet<ulong>();
        /// <summary>Round-trip times of the open connections, by connection handle.</summary>
        public static readonly Dictionary<uint, int> Pings = new Dictionary<uint, int>();

        public static event Action<LobbyCreated_t> LobbyCreated;
        public static event Action<LobbyEnter_t> LobbyEntered;
        public static event Action<LobbyChatUpdate_t> LobbyChatUpdated;
        public static event Action<LobbyChatMsg_t> LobbyChatMessage;

        private static readonly List<Action> _queued = new List<Action>();
        private static readonly List<ulong> _avatars = new List<ulong>();
        private static ulong _nextLobby = 109775240000000001;

        public static void Print(string s) => Console.WriteLine("[steam] " + s);

        internal static void Require()
        {
            if (!Running) throw new InvalidOperationException("Steam is not running");
        }

        /// <summary>Delivers the callbacks queued before this call.</summary>
        internal static void RunCallbacks()
        {
            var now = _queued.ToList();
            _queued.Clear();
            foreach (var a in now) a();
        }

        internal static void Queue(Action a) => _queued.Add(a);

        public static string NameOf(ulong id) => Users.TryGetValue(id, out var u) ? u.Name : id.ToString();

        public static User Known(ulong id, string name = null)
        {
            if (!Users.TryGetValue(id, out var u)) Users[id] = u = new User { Id = id, Name = id.ToString() };
            if (name != null) u.Name = name;
            return u;
        }

        public static void AddFriend(ulong id, string name, EPersonaState state, bool playing)
        {
            var u = Known(id, name);
            u.Friend = true;
            u.State = state;
            u.Playing = playing;
        }

        internal static List<User> FriendList() => Users.Values.Where(u => u.Friend).ToList();

        internal static int AvatarHandle(ulong id)
        {
            int i = _avatars.IndexOf(id);
            if (i < 0) { _avatars.Add(id); i = _avatars.Count - 1; }
            return i + 1;
        }

        internal static ulong Avatar(int handle) => handle >= 1 && handle <= _avatars.Count ? _avatars[handle - 1] : 0;

        internal static Lobby Find(CSteamID id) => Lobbies.GetValueOrDefault(id.m_SteamID);

        /// <summary>Only the owner may change a lobby.</summary>
        internal static Lobby Owned(CSteamID id) => Find(id) is Lobby l && l.Owner == LocalId ? l : null;

        internal static SteamAPICall_t CreateLobby(ELobbyType type, int max)
        {
            Require();
            EResult? result = LoggedOn ? CreateLobbyResult : EResult.k_EResultNoConnection;
            if (result == null) { Print("lobby creation asked; no answer"); return default; }
            if (result != EResult.k_EResultOK)
            {
                Print($"lobby creation failed: {result}");
                Queue(() => LobbyCreated?.Invoke(new LobbyCreated_t { m_eResult = result.Value }));
                return default;
            }
            var l = new Lobby { Id = _nextLobby++, Owner = LocalId, Type = type, Limit = max };
            l.Members.Add(LocalId);
            Lobbies[l.Id] = l;
            Print($"lobby {l.Id} created: {type}, up to {max} members");
            Queue(() => LobbyCreated?.Invoke(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = l.Id }));
            Queue(() => Entered(l, EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess));
            return new SteamAPICall_t { m_SteamAPICall = l.Id };
        }

        /// <summary>Another machine's host opens a lobby of their own.</summary>
        public static Lobby HostedBy(ulong owner)
        {
            var l = Lobbies.Values.FirstOrDefault(x => x.Owner == owner);
            if (l != null) return l;
            l = new Lobby { Id = _nextLobby++, Owner = owner, Type = ELobbyType.k_ELobbyTypeFriendsOnly, Limit = 4 };
            l.Members.Add(owner);
            Lobbies[l.Id] = l;
            return l;
        }

        /// <summary>This machine enters a lobby.</summary>
        internal static SteamAPICall_t EnterLobby(ulong id)
        {
            Require();
            var l = Lobbies.GetValueOrDefault(id);
            var response = l == null ? EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist
                : l.Members.Count >= l.Limit ? EChatRoomEnterResponse.k_EChatRoomEnterResponseFull
                : EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) Join(l, LocalId);
            Queue(() => Entered(l ?? new Lobby { Id = id }, response));
            return new SteamAPICall_t { m_SteamAPICall = id };
        }

        private static void Entered(Lobby l, EChatRoomEnterResponse response) =>
            LobbyEntered?.Invoke(new LobbyEnter_t { m_ulSteamIDLobby = l.Id, m_EChatRoomEnterResponse = (uint)response });

        /// <summary>A member comes in; refused when the lobby is full or private (no invites here).</summary>
        public static bool Join(Lobby l, ulong id)
        {
            if (l.Members.Contains(id)) return true;
            string name = NameOf(id);
            if (l.Members.Count >= l.Limit) { Print($"lobby {l.Id} is full ({l.Limit}): {name} refused"); return false; }
            if (l.Type == ELobbyType.k_ELobbyTypePrivate && id != LocalId) { Print($"lobby {l.Id} is private: {name} refused"); return false; }
            l.Members.Add(id);
            Print($"{name} ({id}) entered lobby {l.Id}");
            if (id != LocalId) Changed(l, id, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
            return true;
        }

        public static void Leave(ulong lobby, ulong id)
        {
            if (!Lobbies.TryGetValue(lobby, out var l) || !l.Members.Remove(id)) return;
            Print($"{NameOf(id)} ({id}) left lobby {l.Id}");
            if (l.Members.Count == 0) { Lobbies.Remove(l.Id); return; }
            if (l.Owner == id) l.Owner = l.Members[0];
            if (id != LocalId) Changed(l, id, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
        }

        private static void Changed(Lobby l, ulong who, EChatMemberStateChange change)
        {
            if (!l.Members.Contains(LocalId)) return;
            Queue(() => LobbyChatUpdated?.Invoke(new LobbyChatUpdate_t
            {
                m_ulSteamIDLobby = l.Id, m_ulSteamIDUserChanged = who,
                m_rgfChatMemberStateChange = (uint)change,
            }));
        }

        /// <summary>A member's chat message: kept in the lobby's chat and announced to this machine.</summary>
        public static void Chat(Lobby l, ulong sender, byte[] body)
        {
            if (!l.Members.Contains(sender)) return;
            l.Chat.Add((sender, body));
            int chatId = l.Chat.Count - 1;
            Print($"chat from {sender}: {Encoding.UTF8.GetString(body).Split('\0')[0]}");
            if (l.Members.Contains(LocalId))
                Queue(() => LobbyChatMessage?.Invoke(new LobbyChatMsg_t
                {
                    m_ulSteamIDLobby = l.Id, m_ulSteamIDUser = sender, m_iChatID = (uint)chatId,
                }));
        }

        /// <summary>The lobby this machine is in, if any.</summary>
        public static Lobby Current() => Lobbies.Values.FirstOrDefault(l => l.Members.Contains(LocalId));
    }
}
