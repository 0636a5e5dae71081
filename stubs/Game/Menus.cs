// Stand-in for the game's menus (Il2CppScheduleOne.UI, .UI.MainMenu, .UI.Multiplayer): menu
// screens that open over the one before them, the settings screen, the popup, the pause menu and
// the lobby screen with its player pads.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppSteamworks;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.MainMenu
{
    public class MenuScreen : MonoBehaviour
    {
        public bool IsOpen { get; private set; }
        public CanvasGroup Group { get; set; }
        public global::Il2CppScheduleOne.State.MonoState State { get; set; }
        public MenuScreen PreviousScreen { get; set; }
        public int ExitInputPriority { get; set; }

        /// <summary>Opens over the screen before it, which hides.</summary>
        public void Open()
        {
            if (PreviousScreen != null && PreviousScreen.IsOpen) PreviousScreen.Hide();
            IsOpen = true;
            gameObject.SetActive(true);
        }

        /// <summary>Closes and goes back to the screen before it.</summary>
        public void Close()
        {
            Hide();
            PreviousScreen?.Open();
        }

        internal void Hide()
        {
            IsOpen = false;
            gameObject.SetActive(false);
        }
    }

    public class SettingsScreen : MenuScreen
    {
        [Serializable]
        public class SettingsCategory
        {
            public Toggle Toggle;
        }

        public Il2CppReferenceArray<SettingsCategory> Categories { get; set; }
    }

    public class MainMenuPopup : Singleton<MainMenuPopup>
    {
        public class Data
        {
            public Data(string title, string text, bool isBad)
            {
                Title = title;
                Text = text;
                IsBad = isBad;
            }

            public string Title { get; }
            public string Text { get; }
            public bool IsBad { get; }
        }

        public void Open(Data data)
        {
            if (data != null) Show(data.Title, data.Text);
        }

        public void Open(string title, string description, bool isBad) => Show(title, description);

        private void Show(string title, string text)
        {
            transform.Find("Title").GetComponent<TextMeshProUGUI>().text = title;
            transform.Find("Text").GetComponent<TextMeshProUGUI>().text = text;
            gameObject.SetActive(true);
            Console.WriteLine($"[game] popup: {title}: {text}");
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class PauseMenu : Singleton<PauseMenu>
    {
        public Transform Container { get; set; }
        public bool IsPaused { get; private set; }

        public void Pause()
        {
            IsPaused = true;
            Container.Find("Menu").GetComponent<MenuScreen>().Open();
        }

        /// <summary>Closes every screen of the pause menu.</summary>
        public void Resume()
        {
            IsPaused = false;
            foreach (var s in Container.GetComponentsInChildren<MenuScreen>(true)) s.Hide();
        }

        public void Update()
        {
            if (!Keyboard.current[Key.Escape].wasPressedThisFrame) return;
            if (IsPaused) Resume(); else Pause();
        }
    }
}

namespace Il2CppScheduleOne.UI.Multiplayer
{
    /// <summary>The lobby screen: the invite button, then a pad per member with their name.</summary>
    public class LobbyInterface : MonoBehaviour
    {
        public Il2CppReferenceArray<RectTransform> PlayerSlots { get; set; }
        public Button InviteButton { get; set; }

        public void Start()
        {
            InviteButton.onClick.AddListener(() => Singleton<Lobby>.Instance.TryOpenInviteInterface());
            UpdatePlayers();
        }

        public void UpdatePlayers()
        {
            var service = Singleton<Lobby>.Instance?._lobbyService?.TryCast<SteamLobbyService>();
            var members = service != null && service.IsInLobby ? service._players : null;
            for (int i = 0; i < PlayerSlots.Length; i++)
            {
                ulong id = members != null && i < members.Length ? members[i].m_SteamID : 0;
                PlayerSlots[i].gameObject.SetActive(id != 0);
                PlayerSlots[i].Find("Name").GetComponent<TextMeshProUGUI>().text =
                    id != 0 ? SteamFriends.GetFriendPersonaName(new CSteamID(id)) : "";
            }
        }
    }
}
