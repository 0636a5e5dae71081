using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using Il2CppFishNet;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Transporting;
using Il2CppFishNet.Transporting.Multipass;
using Il2CppFishySteamworks;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppSteamworks;
using MelonLoader;
using BiggerLobbies.Utils;
using Time = UnityEngine.Time;

namespace BiggerLobbies.Integrations
{
    /// <summary>Lobby size: raises the Steam transport's connection limit to the chosen number of
    /// players, applies a changed size to a running lobby, and lays the lobby screen's player pads
    /// out in rows of 20.</summary>
    [HarmonyPatch]
    public static class LobbySize
    {
        /// <summary>The lowest value the setting can be.</summary>
        public const int Min = 4;

        /// <summary>The highest value the setting can be.</summary>
        public const int Max = 250;

        /// <summary>The default lobby size.</summary>
        public const int Default = 20;

        /// <summary>
        /// Both are null until Init. SetLive checks _entry, and FakePlayers reads 0 until then.
        /// </summary>
        private static MelonPreferences_Entry<int> _entry;
        private static MelonPreferences_Entry<int> _fake;

        /// <summary>Player pads per row on the lobby screen.</summary>
        public const int PerRow = 20;

        /// <summary>Rows of player pads on the lobby screen.</summary>
        public const int MaxRows = 5;

        /// <summary>Debug/testing: shows this many placeholder players in the lobby table, so the
        /// layout can be checked with nobody else around. They're not network players - they can't
        /// be invited, kicked or seen by anyone - so this does nothing outside the host's own
        /// screen.</summary>
        public static int FakePlayers => Math.Clamp(_fake?.Value ?? 0, 0, Max);

        public static void Init(MelonPreferences_Category cat)
        {
            _entry = cat.CreateEntry(
                "MaxPlayers",
                Default,
                "Max players",
                $"Lobby size, {Min} to {Max}. Default {Default}. If you edit this file, restart the game. The host panel changes it without a restart.");

            int wanted = _entry.Value;
            // Out-of-range values are clamped for this run but not written back to the file: 300
            // runs as 250, 2 as 4.
            int v = Math.Clamp(wanted, Min, Max);
            if (v != wanted)
                MelonLogger.Warning($"MaxPlayers {wanted} is outside {Min}-{Max}; using {v}");

            MaxPlayers = v;
            _fake = cat.CreateEntry("DebugFakePlayers", 0, "Debug: fake lobby players",
                "Testing only. Shows this many placeholder players on the lobby screen to check the layout. They aren't real, aren't sent over the network and can't be invited. Leave at 0.");

            if (FakePlayers > 0)
                MelonLogger.Warning($"DebugFakePlayers is {FakePlayers}: the lobby screen shows placeholder players for testing. Set it back to 0 to play normally.");

            Log.Info($"Lobby size: {MaxPlayers} players");
        }
        /// <summary>
        /// Raises the Steam transport's limit to MaxPlayers and never lowers it. The when text only
        /// labels the log line.
        /// </summary>
        public static void EnsureTransportCapacity(string when)
        {
            try
            {
                var transport = InstanceFinder.TransportManager?.Transport;
                if (transport == null) return;

                // Multipass holds several transports. Each one is tried, and RaiseSteamLimit skips
                // any that aren't FishySteamworks.
                var multipass = transport.TryCast<Multipass>();
                if (multipass?._transports != null)
                {
                    var list = multipass._transports;
                    for (int i = 0; i < list.Count; i++) RaiseSteamLimit(list[i], when);
                }
                else
                {
                    RaiseSteamLimit(transport, when);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Couldn't check the network transport's player limit: {ex.Message}");
            }
        }

        private static void RaiseSteamLimit(Transport t, string when)
        {
            var steam = t?.TryCast<FishySteamworks>();
            if (steam == null) return;

            int before = steam._maximumClients;
            // Only raises: a limit already at or above MaxPlayers is left as it is.
            if (before < MaxPlayers)
            {
                // This fits in a ushort because MaxPlayers is at most 250.
                steam._maximumClients = (ushort)MaxPlayers;
                try
                {
                    // Only a started server needs telling; otherwise the field is read when it
                    // starts.
                    if (steam._server != null) steam.SetMaximumClients(MaxPlayers);
                }
                catch { /* _maximumClients is also read by the client and when the server starts */ }

                Log.Info($"Steam transport player limit raised from {before} to {MaxPlayers} ({when})");
                // Remembering the logged limit stops the lobby-creation and save-loading calls
                // from logging the same fitting limit twice.
                _lastLogged = MaxPlayers;
            }
            else if (before != _lastLogged)
            {
                Log.Info($"Steam transport player limit is {before}; lobby size {MaxPlayers} fits ({when})");
                _lastLogged = before;
            }
        }

        /// <summary>The smallest the live setting allows while a lobby is up: never below the
        /// players already in it.</summary>
        public static int LiveMin => Math.Max(Min, HostLobby.MemberCount());

        /// <summary>Host-only: change the lobby size while it's open. The value is saved and applied
        /// to the open Steam lobby (its member limit and the max_players and num_slots lobby data)
        /// and to the running transport. Returns a message for the host panel.</summary>
        public static string SetLive(int requested)
        {
            // Never below the players already in: with 7 members, a request for 5 gives 7.
            int v = Math.Clamp(requested, LiveMin, Max);
            int old = MaxPlayers;
            if (v == old) return $"Lobby size is {v}";

            MaxPlayers = v;
            // Saved, so Init starts at this size on the next launch.
            if (_entry != null) { _entry.Value = v; MelonPreferences.Save(); }

            string steamNow = "not hosting a Steam lobby yet";
            if (HostLobby.TryGet(out var lobby))
            {
                bool accepted = false;
                int reported = -1;
                try
                {
                    accepted = SteamMatchmaking.SetLobbyMemberLimit(lobby, v);
                    SteamMatchmaking.SetLobbyData(lobby, "max_players", v.ToString());
                    SteamMatchmaking.SetLobbyData(lobby, "num_slots", v.ToString());
                    reported = SteamMatchmaking.GetLobbyMemberLimit(lobby);
                }
                catch (Exception ex) { MelonLogger.Warning($"SetLobbyMemberLimit failed: {ex.Message}"); }
                // Counts as success only if Steam accepted the change and reads back the same
                // number. -1 means a call threw before the read.
                steamNow = accepted && reported == v
                    ? $"Steam lobby limit is now {reported}"
                    : $"Steam {(accepted ? "accepted" : "refused")} the change and reports {reported}";
            }
            // the running transport keeps its own limit - set that too
            var caches = SetSteamLimit(v);
            HarmonyPatches.RefreshLobbyScreen();

            string line = $"Lobby size changed from {old} to {v} while running: {steamNow}; {caches}";
            Log.Info(line);
            return $"Lobby size {v}. {steamNow}";
        }

        /// <summary>Sets the running Steam transport's player limit - the one inside the Multipass
        /// wrapper if there is one - and, once it's started, its server's.</summary>
        private static string SetSteamLimit(int n)
        {
            try
            {
                var transport = InstanceFinder.TransportManager?.Transport;
                if (transport == null) return "no network transport yet";

                var multipass = transport.TryCast<Multipass>();
                FishySteamworks steam = null;
                if (multipass?._transports != null)
                {
                    // Stops at the first FishySteamworks inside the Multipass.
                    for (int i = 0; i < multipass._transports.Count && steam == null; i++)
                        steam = multipass._transports[i]?.TryCast<FishySteamworks>();
                }
                else steam = transport.TryCast<FishySteamworks>();

                if (steam == null) return "no Steam transport found";

                steam._maximumClients = (ushort)n;
                // Keeps the next EnsureTransportCapacity from logging this limit again.
                _lastLogged = n;
                if (steam._server == null) return $"transport limit {n} (server not started)";
                steam._server.SetMaximumClients(n);
                return $"transport limit now {steam._server.GetMaximumClients()}";
            }
            catch (Exception ex)
            {
                return $"transport limit not changed ({ex.Message})";
            }
        }

        /// <summary>
        /// Raised before the game creates a Steam lobby, so the transport accepts the full lobby
        /// size.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.CreateLobby))]
        private static void CreateLobby_Prefix() => EnsureTransportCapacity("creating lobby");

        /// <summary>
        /// Loading a save is the other way a host starts, so the limit is raised there too.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LoadManager), nameof(LoadManager.StartGame))]
        private static void StartGame_Prefix() => EnsureTransportCapacity("loading save");

        // ------------------------------------------------------- lobby screen

        /// <summary>How many players the lobby pad grid can show.</summary>
        public static int MaxShown => GridCapacity;
        /// <summary>
        /// 20 pads per row times 5 rows gives 100.
        /// </summary>
        private const int GridCapacity = PerRow * MaxRows;

        private static GridLayoutGroup _grid;

        public static GridLayoutGroup Grid => _grid;
        /// <summary>Keeps the lobby screen's player grid with its original cell width and spacing,
        /// and logs its layout the first time.</summary>
        public static void RememberGrid(GridLayoutGroup grid)
        {
            // Cell size and spacing are taken on every call, so a new grid brings its own values.
            // Only the diagnostic log is limited to once per game run.
            _grid = grid;
            _cellX = grid.cellSize.x;
            _origSpacingX = grid.spacing.x;
            _spacingY = grid.spacing.y;
            if (_loggedLayout) return;
            _loggedLayout = true;
            try
            {
                var rt = grid.GetComponent<RectTransform>();
                Log.Info($"[diag] lobby row: constraint={grid.constraint} count={grid.constraintCount} cell={grid.cellSize} spacing={grid.spacing} " +
                         $"start={grid.startCorner}/{grid.startAxis} align={grid.childAlignment} anchors={rt.anchorMin}-{rt.anchorMax} pos={rt.anchoredPosition}");
            }
            catch {}
        }

        /// <summary>
        /// Turns unused pads on as placeholders; active pads count as taken and are skipped.
        /// Returns the count asked for even when fewer pads were free, and 0 when the setting is 0.
        /// </summary>
        public static int ShowFakePlayers(Il2CppReferenceArray<RectTransform> slots)
        {
            int want = FakePlayers;
            if (want <= 0 || slots == null) return 0;

            int shown = 0;
            for (int i = 0; i < slots.Length && shown < want; i++)
            {
                var slot = slots[i];
                if (slot == null || slot.gameObject.activeSelf) continue; // occupied
                slot.gameObject.SetActive(true);
                shown++;
            }
            return want;
        }

        /// <summary>Steps the invite button out of the player table and into the cell after it.
        /// The button is the table's first child.</summary>
        private static void MoveInviteOutOfTable()
        {
            try
            {
                if (_grid == null || _grid.transform.childCount == 0) return;

                // the layout is lazy: rebuild it first so the button's position is the current one
                var rt = _grid.GetComponent<RectTransform>();
                // Without this rebuild, anchoredPosition can still hold an out-of-date layout.
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);

                var button = _grid.transform.GetChild(0).GetComponent<RectTransform>();
                if (button == null) return;

                var p = button.anchoredPosition;
                // take the button out of the layout, so the next rebuild doesn't put it back in
                // the table, and shift it by one of the grid's cells
                var le = button.GetComponent<LayoutElement>();
                if (le == null) le = button.gameObject.AddComponent<LayoutElement>();
                le.ignoreLayout = true;

                // One grid step along x is the cell width plus the x spacing, which can be
                // negative.
                float stride = _cellX + _origSpacingX;
                button.anchoredPosition = new Vector2(p.x + stride, p.y);

                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            }
            catch (Exception ex) { MelonLogger.Warning("Couldn't move the invite button out of the table: " + ex.Message); }
        }

        /// <summary>Lays the slot pads out in rows of 20 when the lobby size is above 20,
        /// hiding any beyond MaxShown. Returns how many live players are above MaxShown. Also moves
        /// the game's invite button out of the table.</summary>
        /// <param name="slots">The lobby's player pads, in order.</param>
        public static int FitRow(Il2CppReferenceArray<RectTransform> slots)
        {
            if (_grid == null || slots == null) return 0;
            // This runs at any lobby size, so pads past the 100th are hidden even at 20 players or
            // fewer.
            int live = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                var r = slots[i];
                if (r == null || !r.gameObject.activeSelf) continue;
                live++;
                if (live > MaxShown) r.gameObject.SetActive(false);
            }

            if (MaxPlayers <= Default) return 0; // at or under the default the prefab's own layout stays

            // Reconfigures only when the grid isn't already 20 fixed columns, so the invite button
            // is moved once per grid rather than on every call.
            if (_grid.constraint != GridLayoutGroup.Constraint.FixedColumnCount ||
                _grid.constraintCount != PerRow)
            {
                _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                _grid.constraintCount = PerRow;
                // Resets the spacing to the values RememberGrid read.
                _grid.spacing = new Vector2(_origSpacingX, _spacingY);
                MoveInviteOutOfTable();
            }

            // For example, with 130 active pads, 30 are hidden and 30 is returned.
            return Math.Max(0, live - MaxShown);
        }

        // ------------------------------------------------------- max players

        /// <summary>The lobby size in use, between Min and Max.</summary>
        public static int MaxPlayers { get; private set; } = Default;

        private static int _lastLogged = -1;
        /// <summary>
        /// Fallbacks used until RememberGrid reads the real grid.
        /// </summary>
        private static float _cellX = 75f, _origSpacingX = -150f;
        private static float _spacingY;
        private static bool _loggedLayout;
    }
}
