// Stand-in for the game's items and players (Il2CppScheduleOne.ItemFramework, .PlayerScripts):
// items kept as their saved JSON, inventories of slots with a cash balance, and the players.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    /// <summary>
    /// ItemData here just holds a private copy of the item's JSON and hands it back as text,
    /// indented when prettyPrint is set.
    /// </summary>
    public class ItemData
    {
        private readonly JsonObject _json;
        internal ItemData(JsonObject json) => _json = json;
        public string GetJson(bool prettyPrint) => _json.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = prettyPrint });
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        private readonly JsonObject _data;

        internal ItemInstance(JsonObject data) => _data = data;

        public string ID => (string)_data["ID"] ?? "";
        public int Quantity => (int)_data["Quantity"];
        /// <summary>
        /// The name is made from the ID, with underscores turned into spaces and each word
        /// capitalised, so "og_kush" gives "Og Kush"; the game takes the name from the item's
        /// definition instead.
        /// </summary>
        public string Name => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(ID.Replace('_', ' '));

        public Sprite Icon
        {
            get
            {
                // The icon is a new Sprite named after the ID, built on first use and then reused
                // for every item with that ID; the game takes the icon from the item's definition
                // instead.
                if (!Icons.TryGetValue(ID, out var s) || s == null) Icons[ID] = s = new Sprite(ID + "_Icon");
                return s;
            }
        }

        public ItemData GetItemData() => new ItemData((JsonObject)_data.DeepClone());

        internal void SetQuantity(int n) => _data["Quantity"] = n;

        internal ItemInstance With(int quantity)
        {
            var copy = new ItemInstance((JsonObject)_data.DeepClone());
            copy.SetQuantity(quantity);
            return copy;
        }

        /// <summary>Items stack only with the same item and the same data.</summary>
        internal bool Stacks(ItemInstance other) => Key() == other.Key();

        private string Key()
        {
            var o = (JsonObject)_data.DeepClone();
            o.Remove("Quantity");
            o.Remove("GameVersion");
            return o.ToJsonString();
        }
    }

    public static class ItemDeserializer
    {
        /// <summary>An item from its saved text; null for an empty slot or the cash slot.</summary>
        public static ItemInstance LoadItem(string json)
        {
            var o = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("not an item");
            if ((string)o["DataType"] == "CashData" || string.IsNullOrEmpty((string)o["ID"]) || (int?)o["Quantity"] is null or <= 0) return null;
            return new ItemInstance(o);
        }

        internal static ItemInstance Make(string id, int quantity) =>
            LoadItem($"{{\"DataType\":\"ItemData\",\"DataVersion\":0,\"GameVersion\":\"{Application.version}\",\"ID\":\"{id}\",\"Quantity\":{quantity}}}");
    }

    public class ItemSlot
    {
        public ItemInstance ItemInstance { get; internal set; }
        public bool IsLocked { get; internal set; }
        public bool IsRemovalLocked { get; internal set; }

        public void ChangeQuantity(int change, bool _internal)
        {
            if (ItemInstance == null) return;
            int n = ItemInstance.Quantity + change;
            if (n <= 0) ItemInstance = null;
            else ItemInstance.SetQuantity(n);
        }
    }

    public class CashInstance
    {
        public float Balance { get; private set; }
        public void ChangeBalance(float change) => Balance = MathF.Max(0, Balance + change);
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    using Il2CppScheduleOne.ItemFramework;

    public class Player : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; } = new Il2CppSystem.Collections.Generic.List<Player>();
        public static Player Local { get; internal set; }

        public bool IsLocalPlayer { get; internal set; }
        public string PlayerCode { get; internal set; }
        public string PlayerName { get; internal set; }
        public NetworkConnection Connection { get; internal set; }
        public AvatarFramework.Avatar Avatar { get; internal set; }
        public PlayerInventory Inventory => GetComponent<PlayerInventory>();
    }

    /// <summary>Eight slots of up to 20 of an item, and cash.</summary>
    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int Slots = 8, StackLimit = 20;
        private readonly Il2CppSystem.Collections.Generic.List<ItemSlot> _slots = NewSlots();

        public CashInstance cashInstance = new CashInstance();

        private static Il2CppSystem.Collections.Generic.List<ItemSlot> NewSlots()
        {
            var list = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            for (int i = 0; i < Slots; i++) list.Add(new ItemSlot());
            return list;
        }

        public Il2CppSystem.Collections.Generic.List<ItemSlot> GetAllInventorySlots() => _slots;

        private IEnumerable<ItemSlot> All() => Enumerable.Range(0, _slots.Count).Select(i => _slots[i]);

        public bool CanItemFitInInventory(ItemInstance item, int quantity) =>
            All().Where(s => !s.IsLocked).Sum(s => s.ItemInstance == null ? StackLimit
                : s.ItemInstance.Stacks(item) ? Math.Max(0, StackLimit - s.ItemInstance.Quantity) : 0) >= quantity;

        /// <summary>Tops up stacks of the same item first, then fills empty slots.</summary>
        public void AddItemToInventory(ItemInstance item)
        {
            int left = item.Quantity;
            foreach (var s in All().Where(s => !s.IsLocked && s.ItemInstance != null && s.ItemInstance.Stacks(item)))
            {
                int add = Math.Min(left, StackLimit - s.ItemInstance.Quantity);
                if (add > 0) { s.ChangeQuantity(add, false); left -= add; }
            }
            foreach (var s in All().Where(s => !s.IsLocked && s.ItemInstance == null))
            {
                if (left <= 0) break;
                int add = Math.Min(left, StackLimit);
                s.ItemInstance = item.With(add);
                left -= add;
            }
        }

        public uint GetAmountOfItem(string id) => (uint)All().Where(s => s.ItemInstance?.ID == id).Sum(s => s.ItemInstance.Quantity);
    }
}
