// Stand-in for the game as a whole: what it creates at start, the "Menu" and "Main" scenes it
// builds, and the other machines (players joining, logging in, leaving, chatting, a host whose
// lobby this machine enters), driven by the example's commands and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Managing.Transporting;
using Il2CppFishNet.Transporting;
using Il2CppFishNet.Transporting.Multipass;
using Il2CppFishySteamworks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Platform;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Multiplayer;
using Il2CppSteamworks;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandIns
{
    public static class Game
    {
        private static ServerManager Server => InstanceFinder.ServerManager;
        private static readonly Dictionary<ulong, int> _pings = new Dictionary<ulong, int>();
        private static FishNetSteamAuthenticator _auth;

        /// <summary>Starts the game on its main menu.</summary>
        public static void Boot()
        {
            foreach (var sprite in new[] { "Circle", "Vertical gradient", "UISprite" }) new Sprite(sprite);
            Kept("SteamManager").AddComponent<Il2Cpp.SteamManager>();
            var net = Kept("NetworkManager");
            InstanceFinder._transport = net.AddComponent<TransportManager>();
            InstanceFinder._server = net.AddComponent<ServerManager>();
            var multipass = net.AddComponent<Multipass>();
            multipass._transports.Add(net.AddComponent<FishySteamworks>());
            InstanceFinder._transport.Transport = multipass;
            Server.Stopped += Despawn;
            Kept("Lobby").AddComponent<Lobby>();
            var managers = Kept("Managers");
            managers.AddComponent<LoadManager>();
            managers.AddComponent<SaveManager>();
            managers.AddComponent<PlayerManager>();
            _auth = managers.AddComponent<FishNetSteamAuthenticator>();
            LoadMenu();
        }

        private static GameObject Kept(string name)
        {
            var g = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(g);
            return g;
        }

        // ------------------------------------------------------------ this machine

        /// <summary>Loads Saves/SaveGame_N as host, making it first if it isn't there.</summary>
        public static void Host(int slot = 1)
        {
            string dir = Path.GetFullPath(Path.Combine("Saves", "SaveGame_" + slot));
            string game = Path.Combine(dir, "Game.json");
            if (!File.Exists(game))
            {
                Directory.CreateDirectory(Path.Combine(dir, "Players"));
                // A missing save is made as only a Game.json with a version and an organisation
                // name, plus an empty Players folder. The game's own saves hold many more files.
                File.WriteAllText(game, new JsonObject { ["GameVersion"] = Application.version, ["OrganisationName"] = "Hilltop Growers" }.ToJsonString());
            }
            string org = (string)JsonNode.Parse(File.ReadAllText(game))["OrganisationName"];
            Singleton<LoadManager>.Instance.StartGame(new SaveInfo(dir, org), true, true);
        }

        public static void Menu()
        {
            var load = Singleton<LoadManager>.Instance;
            if (load.IsGameLoaded || load.IsLoading) load.ExitToMenu(null, null, false);
        }

        public static void Offline()
        {
            Steam.LoggedOn = false;
            Steam.Print("signed out");
        }

        /// <summary>This machine enters the lobby another host opened.</summary>
        public static void Enter(ulong owner)
        {
            Steam.Known(owner);
            var lobby = Steam.HostedBy(owner);
            Service()?.JoinLobby(new CSteamID(lobby.Id));
        }

        public static void Minutes(int n)
        {
            for (int i = 0; i < n; i++)
                foreach (var pot in UnityEngine.Object.FindObjectsOfType<Pot>(false)) pot.OnMinPass();
        }

        public static void Sleep() => NetworkSingleton<SleepController>.Instance?.Sleep();

        /// <summary>
        /// Only the first active watering behaviour runs, and it goes straight to its success step.
        /// No botanist walks to the pot or waters it first, as happens in the game.
        /// </summary>
        public static void Water() => UnityEngine.Object.FindObjectsOfType<WaterPotBehaviour>(false).FirstOrDefault()?.OnActionSuccess();

        private static SteamLobbyService Service() => Singleton<Lobby>.Instance?._lobbyService?.TryCast<SteamLobbyService>();

        // ------------------------------------------------------------ other machines

        /// <summary>A player enters the host's lobby and, once the game is up, connects and logs in.</summary>
        public static void Join(ulong id, string name, int ping)
        {
            Steam.Known(id, name);
            _pings[id] = ping;
            var lobby = Steam.Current();
            if (lobby == null || lobby.Owner != Steam.LocalId) { Console.WriteLine("[game] there is no lobby of yours to join"); return; }
            // The connection follows Steam's news of the join, as it does over the network.
            if (Steam.Join(lobby, id) && Singleton<LoadManager>.Instance.IsGameLoaded) Steam.Queue(() => Connect(id));
        }

        private static void Connect(ulong id)
        {
            // Connections are made here without any transport, with a ping of 40 when the join
            // gave none. In the game they arrive over the Steam transport.
            var conn = Server.ConnectRemote(id, _pings.GetValueOrDefault(id, 40));
            if (conn != null) _auth.OnSteamAuthBroadcast(conn, SteamSessionAuthTicket.Of(id, id));
        }

        /// <summary>A connected player's game sends its login again, maybe claiming another Steam ID.</summary>
        public static void Auth(ulong id, ulong claimed)
        {
            var conn = Server.ConnectionOf(id);
            if (conn == null) { Console.WriteLine($"[game] {Steam.NameOf(id)} has no connection"); return; }
            _auth.OnSteamAuthBroadcast(conn, SteamSessionAuthTicket.Of(id, claimed));
        }

        /// <summary>A player quits: the connection closes, then they leave the Steam lobby.</summary>
        public static void Leave(ulong id)
        {
            var conn = Server.ConnectionOf(id);
            if (conn != null) Server.Transport_OnRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, conn.ClientId));
            var lobby = Steam.Lobbies.Values.FirstOrDefault(l => l.Members.Contains(id));
            if (lobby != null) Steam.Leave(lobby.Id, id);
        }

        public static void Chat(ulong id, string text)
        {
            var lobby = Steam.Lobbies.Values.FirstOrDefault(l => l.Members.Contains(id) && l.Members.Contains(Steam.LocalId));
            if (lobby == null) { Console.WriteLine($"[game] {Steam.NameOf(id)} isn't in your lobby"); return; }
            Steam.Chat(lobby, id, Encoding.UTF8.GetBytes(text + "\0"));
        }

        /// <summary>Puts items, or cash with the item "cash", into a player's inventory.</summary>
        public static void Give(ulong id, string item, int amount)
        {
            var player = PlayerOf(id);
            if (player == null) { Console.WriteLine($"[game] {Steam.NameOf(id)} isn't in the game"); return; }
            var inv = player.Inventory;
            if (item == "cash") inv.cashInstance.ChangeBalance(amount);
            else
            {
                var thing = ItemDeserializer.Make(item, amount);
                if (!inv.CanItemFitInInventory(thing, amount)) { Console.WriteLine($"[game] {player.PlayerName}'s inventory is full"); return; }
                inv.AddItemToInventory(thing);
            }
            Console.WriteLine($"[game] {player.PlayerName} got {amount} {item}");
        }

        public static Player PlayerOf(ulong id)
        {
            for (int i = 0; i < Player.PlayerList.Count; i++)
                if (Player.PlayerList[i].PlayerCode == id.ToString()) return Player.PlayerList[i];
            return null;
        }

        // ------------------------------------------------------------ the game's own flow

        internal static void StartServer() => Server.StartServer();

        internal static void StopNetwork()
        {
            Server.StopServer();
            for (int i = Player.PlayerList.Count - 1; i >= 0; i--) Player.PlayerList.RemoveAt(i);
            Player.Local = null;
            PlayerSingleton<PlayerInventory>.Instance = null;
        }

        /// <summary>The save is loaded: the Main scene, the local player, and as host the lobby's
        /// "ready" and the members' connections.</summary>
        internal static void EnterMain(bool host)
        {
            Engine.LoadScene(1, "Main", BuildMain);
            var local = NewPlayer(Steam.LocalId, host ? Server.ConnectLocal(Steam.LocalId) : null, true);
            if (!host) return;
            _auth.OnSteamAuthBroadcast(local.Connection, SteamSessionAuthTicket.Of(Steam.LocalId, Steam.LocalId));
            Singleton<PlayerManager>.Instance.LoadPlayer(local);
            Singleton<SaveManager>.Instance.Loaded();
            Console.WriteLine($"[game] {Singleton<LoadManager>.Instance.ActiveSaveInfo.OrganisationName} loaded; you are the host");
            var service = Service();
            if (service == null || !service.IsHost) return;
            service.SetLobbyData("ready", "true");
            service.SendMessage("ready");
            foreach (var id in Steam.Current().Members.Where(m => m != Steam.LocalId).ToList()) Connect(id);
        }

        internal static void Spawn(NetworkConnection conn, ulong steamId)
        {
            for (int i = 0; i < Player.PlayerList.Count; i++)
                if (Player.PlayerList[i].Connection == conn) return;
            var p = NewPlayer(steamId, conn, false);
            Singleton<PlayerManager>.Instance.LoadPlayer(p);
            Console.WriteLine($"[game] {p.PlayerName} joined the game");
        }

        private static void Despawn(NetworkConnection conn)
        {
            for (int i = Player.PlayerList.Count - 1; i >= 0; i--)
            {
                var p = Player.PlayerList[i];
                if (p.Connection != conn) continue;
                if (Singleton<LoadManager>.Instance.IsGameLoaded) Singleton<PlayerManager>.Instance.SavePlayer(p);
                Player.PlayerList.RemoveAt(i);
                UnityEngine.Object.Destroy(p.gameObject);
                Console.WriteLine($"[game] {p.PlayerName} left the game");
            }
        }

        private static Player NewPlayer(ulong id, NetworkConnection conn, bool local)
        {
            var go = new GameObject($"Player ({Steam.NameOf(id)})");
            // Each player is a bare object placed 2 units further along x by join order, with an
            // avatar of just a body and a head. The game spawns a full networked player instead.
            go.transform.position = new Vector3(Player.PlayerList.Count * 2f, 0, 0);
            var p = go.AddComponent<Player>();
            var inv = go.AddComponent<PlayerInventory>();
            p.IsLocalPlayer = local;
            p.PlayerCode = id.ToString();
            p.PlayerName = Steam.NameOf(id);
            p.Connection = conn;
            var avatar = new GameObject("Avatar");
            avatar.transform.SetParent(go.transform, false);
            p.Avatar = avatar.AddComponent<Il2CppScheduleOne.AvatarFramework.Avatar>();
            foreach (var part in new[] { "Body", "Head" })
            {
                var g = new GameObject(part) { layer = local ? 9 : 0 };
                g.transform.SetParent(avatar.transform, false);
                g.AddComponent<Renderer>().enabled = !local; // you don't see your own body
            }
            Player.PlayerList.Add(p);
            if (local)
            {
                Player.Local = p;
                PlayerSingleton<PlayerInventory>.Instance = inv;
            }
            return p;
        }

        // ------------------------------------------------------------ scenes

        public static void LoadMenu() => Engine.LoadScene(0, "Menu", BuildMenu);

        private static void BuildMenu()
        {
            var canvas = new GameObject("MainMenu");
            var home = Node("Home", canvas.transform).AddComponent<MenuScreen>();
            home.Open();
            var panel = Node("Panel", Node("Bank", home.transform).transform);
            panel.AddComponent<VerticalLayoutGroup>().spacing = 2f;
            panel.GetComponent<RectTransform>().sizeDelta = new Vector2(300, 50);
            var settings = BuildSettings(canvas.transform, "Settings", home);
            var button = MakeButton(panel.transform, "Settings", "Settings", settings.Open);
            var trigger = button.gameObject.AddComponent<EventTrigger>();
            foreach (var type in new[] { EventTriggerType.PointerEnter, EventTriggerType.PointerClick, EventTriggerType.Submit })
                trigger.triggers.Add(new EventTrigger.Entry { eventID = type });

            var popup = Node("Popup", canvas.transform).AddComponent<MainMenuPopup>();
            Label(popup.transform, "Title", "");
            Label(popup.transform, "Text", "");
            MakeButton(popup.transform, "OK", "OK", () => popup.gameObject.SetActive(false));
            popup.gameObject.SetActive(false);

            var lobby = Node("Lobby", canvas.transform).AddComponent<LobbyInterface>();
            var grid = Node("Players", lobby.transform).AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(140, 48);
            grid.spacing = new Vector2(8, 8);
            lobby.InviteButton = MakeButton(grid.transform, "Invite", "Invite", null);
            var slots = new RectTransform[4];
            for (int i = 0; i < slots.Length; i++)
            {
                var slot = Node("PlayerSlot " + (i + 1), grid.transform);
                slot.AddComponent<Image>();
                Label(slot.transform, "Name", "");
                slots[i] = slot.GetComponent<RectTransform>();
            }
            lobby.PlayerSlots = new Il2CppReferenceArray<RectTransform>(slots);
        }

        private static void BuildMain()
        {
            var pause = new GameObject("PauseMenu").AddComponent<PauseMenu>();
            var container = Node("Container", pause.transform);
            pause.Container = container.transform;
            var menu = Node("Menu", container.transform).AddComponent<MenuScreen>();
            var panel = Node("Panel", Node("Bank", menu.transform).transform);
            panel.AddComponent<VerticalLayoutGroup>().spacing = 2f;
            panel.GetComponent<RectTransform>().sizeDelta = new Vector2(300, 102);
            var settings = BuildSettings(container.transform, "SettingsScreen_Ingame", menu);
            MakeButton(panel.transform, "Resume", "Resume", pause.Resume);
            MakeButton(panel.transform, "Settings", "Settings", settings.Open);
            menu.gameObject.SetActive(false);

            // The Main scene holds only two pots, one planted at 20% growth and one at 30%
            // moisture, plus a botanist tied to pot 1 and a sleep controller, in place of the
            // game's world.
            var pot1 = new GameObject("Pot 1").AddComponent<Pot>();
            pot1.Plant = new Plant { NormalizedGrowthProgress = 0.2f };
            var pot2 = new GameObject("Pot 2").AddComponent<Pot>();
            pot2._currentMoistureAmount = 0.3f;
            new GameObject("Botanist").AddComponent<WaterPotBehaviour>()._growContainer = pot1;
            new GameObject("World").AddComponent<SleepController>();
        }

        /// <summary>The game's settings screen: title, a tab bar of five categories, the Controls
        /// page with a label, a slider row and a key binding row, and a Back button.</summary>
        private static SettingsScreen BuildSettings(Transform parent, string name, MenuScreen previous)
        {
            // Of the five category pages, only Controls gets content: one label, one slider row
            // and one binding row. The game's settings pages are full of options.
            var root = Node(name, parent);
            root.AddComponent<CanvasGroup>();
            root.AddComponent<Il2CppScheduleOne.State.MonoState>();
            var screen = root.AddComponent<SettingsScreen>();
            screen.PreviousScreen = previous;
            screen.ExitInputPriority = 10;
            Node("Background", root.transform).AddComponent<Image>();
            Label(root.transform, "Title", "Settings");
            var bar = Node("Categories", root.transform);
            var content = Node("Content", root.transform);
            var categories = new[] { "Display", "Graphics", "Audio", "Controls", "Other" }.Select(tab =>
            {
                var t = Node(tab, bar.transform);
                t.AddComponent<Image>();
                Label(t.transform, "Label", tab);
                Node("Selected Frame", t.transform);
                Node(tab, content.transform).SetActive(tab == "Display");
                return new SettingsScreen.SettingsCategory { Toggle = t.AddComponent<Toggle>() };
            }).ToArray();
            screen.Categories = new Il2CppReferenceArray<SettingsScreen.SettingsCategory>(categories);

            var viewport = Node("Viewport", Node("Scroll View", Node("ControlsPanel", content.transform.Find("Controls")).transform).transform);
            viewport.transform.parent.gameObject.AddComponent<ScrollRect>();
            viewport.GetComponent<RectTransform>().sizeDelta = new Vector2(720, 420);
            var layout = Node("Vertical Layout", viewport.transform);
            layout.AddComponent<VerticalLayoutGroup>();
            Label(layout.transform, "SettingsLabel", "Mouse");
            var sliderRow = Node("SettingsSlider", layout.transform);
            Label(sliderRow.transform, "Label", "Sensitivity");
            var slider = Node("Slider", sliderRow.transform).AddComponent<Slider>();
            Label(slider.transform, "Value", "1");
            var binding = Label(layout.transform, "BindingLabel", "Interact");
            MakeButton(binding.transform, "RestoreDefault", "Reset", null);
            MakeButton(root.transform, "Back", "Back", screen.Close);
            root.SetActive(false);
            return screen;
        }

        private static GameObject Node(string name, Transform parent)
        {
            var g = new GameObject(name);
            g.AddComponent<RectTransform>();
            g.transform.SetParent(parent, false);
            return g;
        }

        private static TextMeshProUGUI Label(Transform parent, string name, string text)
        {
            var t = Node(name, parent).AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }

        private static Button MakeButton(Transform parent, string name, string label, Action click)
        {
            var g = Node(name, parent);
            g.GetComponent<RectTransform>().sizeDelta = new Vector2(300, 50);
            g.AddComponent<Image>().sprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == "UISprite");
            var b = g.AddComponent<Button>();
            Label(g.transform, "Text", label);
            if (click != null) b.onClick.AddListener(() => click());
            return b;
        }
    }
}
