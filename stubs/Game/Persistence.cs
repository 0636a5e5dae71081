// Stand-in for the game's loading and saving (Il2CppScheduleOne.Persistence, PlayerManager): a
// save folder with Game.json and Players/Player_<steamid>/Inventory.json in the game's form, where
// each inventory slot is saved as a JSON string and the last slot holds the cash balance.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI.MainMenu;
using StandIns;
using UnityEngine;

namespace Il2CppScheduleOne.Persistence
{
    public class SaveInfo
    {
        public SaveInfo(string savePath, string organisationName)
        {
            SavePath = savePath;
            OrganisationName = organisationName;
        }

        public string SavePath { get; }
        public string OrganisationName { get; }
    }

    public class LoadManager : Singleton<LoadManager>
    {
        /// <summary>
        /// Loading here is a fixed wait of one second of real time; no scene or save data is read
        /// during it, unlike the game, which loads the save and the main scene.
        /// </summary>
        private const float LoadSeconds = 1f;
        private float _doneAt;
        private bool _asHost;

        public bool IsLoading { get; private set; }
        public bool IsGameLoaded { get; private set; }
        public string LoadedGameFolderPath { get; private set; }
        public SaveInfo ActiveSaveInfo { get; private set; }

        public void StartGame(SaveInfo info, bool allowLoadStacking, bool allowSaveBackup)
        {
            if (IsLoading || IsGameLoaded) return;
            Console.WriteLine($"[game] loading {info.OrganisationName} as host");
            ActiveSaveInfo = info;
            LoadedGameFolderPath = info.SavePath;
            _asHost = true;
            Begin();
            Game.StartServer();
        }

        internal void LoadAsClient(string host)
        {
            if (IsLoading || IsGameLoaded) return;
            Console.WriteLine($"[game] joining {host}'s game");
            ActiveSaveInfo = null;
            LoadedGameFolderPath = null;
            _asHost = false;
            Begin();
        }

        private void Begin()
        {
            IsLoading = true;
            _doneAt = Time.realtimeSinceStartup + LoadSeconds;
        }

        /// <summary>
        /// Once the wait is over, loading ends and Game.EnterMain runs once, as host or client
        /// depending on which call started the load.
        /// </summary>
        public void Update()
        {
            if (!IsLoading || Time.realtimeSinceStartup < _doneAt) return;
            IsLoading = false;
            IsGameLoaded = true;
            Game.EnterMain(_asHost);
        }

        public void ExitToMenu(SaveInfo autoLoadSave, MainMenuPopup.Data mainMenuPopup, bool preventLeaveLobby)
        {
            Console.WriteLine("[game] exiting to the menu");
            IsLoading = IsGameLoaded = false;
            LoadedGameFolderPath = null;
            Game.StopNetwork();
            if (!preventLeaveLobby) Singleton<Lobby>.Instance?.LeaveLobby();
            Game.LoadMenu();
            if (mainMenuPopup != null) Singleton<MainMenuPopup>.Instance?.Open(mainMenuPopup);
        }

        /// <summary>On a client, the host leaving ends the game with an error page.</summary>
        internal void HostLeft()
        {
            var error = new MainMenuPopup.Data("Disconnected", "The host left the game.", true);
            if (IsLoading || IsGameLoaded) ExitToMenu(null, error, false);
        }
    }

    public class SaveManager : Singleton<SaveManager>
    {
        private float _lastSave;

        public bool IsSaving { get; private set; }
        public float SecondsSinceLastSave => Time.realtimeSinceStartup - _lastSave;

        internal void Loaded() => _lastSave = Time.realtimeSinceStartup;

        public void Save()
        {
            var load = Singleton<LoadManager>.Instance;
            if (!InstanceFinder.IsServer || load == null || !load.IsGameLoaded || IsSaving) return;
            IsSaving = true;
            try
            {
                File.WriteAllText(Path.Combine(load.LoadedGameFolderPath, "Game.json"), new JsonObject
                {
                    ["GameVersion"] = Application.version,
                    ["OrganisationName"] = load.ActiveSaveInfo.OrganisationName,
                    ["LastSaved"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                }.ToJsonString());
                var players = PlayerScripts.Player.PlayerList;
                for (int i = 0; i < players.Count; i++) Singleton<PlayerScripts.PlayerManager>.Instance.SavePlayer(players[i]);
                _lastSave = Time.realtimeSinceStartup;
                Console.WriteLine($"[game] saved {Path.GetFileName(load.LoadedGameFolderPath)} ({players.Count} player(s))");
            }
            finally { IsSaving = false; }
        }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    using Il2CppScheduleOne.Persistence;

    public class PlayerManager : Singleton<PlayerManager>
    {
        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private static string InventoryFile(Player player) =>
            Path.Combine(Singleton<LoadManager>.Instance.LoadedGameFolderPath, "Players", "Player_" + player.PlayerCode, "Inventory.json");

        public void SavePlayer(Player player)
        {
            var inv = player.Inventory;
            var slots = inv.GetAllInventorySlots();
            var items = new JsonArray();
            for (int i = 0; i < slots.Count; i++)
                items.Add(slots[i].ItemInstance?.GetItemData().GetJson(false) ?? Empty());
            items.Add(new JsonObject
            {
                ["DataType"] = "CashData", ["DataVersion"] = 0, ["GameVersion"] = Application.version,
                ["ID"] = "cash", ["Quantity"] = 1, ["CashBalance"] = Math.Round(inv.cashInstance.Balance, 2),
            }.ToJsonString());
            var doc = new JsonObject { ["DataType"] = "InventoryData", ["DataVersion"] = 0, ["GameVersion"] = Application.version, ["Items"] = items };
            string file = InventoryFile(player);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, doc.ToJsonString(new JsonSerializerOptions(Plain) { WriteIndented = true }));
            Console.WriteLine($"[game] saved player {player.PlayerName}");
        }

        private static string Empty() =>
            $"{{\"DataType\":\"ItemData\",\"DataVersion\":0,\"GameVersion\":\"{Application.version}\",\"ID\":\"\",\"Quantity\":0}}";

        /// <summary>A returning player gets what their save holds.</summary>
        internal void LoadPlayer(Player player)
        {
            string file = InventoryFile(player);
            if (!File.Exists(file)) return;
            var inv = player.Inventory;
            var slots = inv.GetAllInventorySlots();
            var saved = JsonNode.Parse(File.ReadAllText(file))["Items"].AsArray();
            for (int i = 0; i < saved.Count; i++)
            {
                string json = (string)saved[i];
                if ((string)JsonNode.Parse(json)["DataType"] == "CashData")
                    inv.cashInstance.ChangeBalance((float)(double)JsonNode.Parse(json)["CashBalance"]);
                else if (i < slots.Count) slots[i].ItemInstance = ItemDeserializer.LoadItem(json);
            }
        }
    }
}
