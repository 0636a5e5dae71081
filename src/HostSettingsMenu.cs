/*
 * Adds a host settings window to the main menu and the pause menu by cloning the game's settings
 * screen and filling it with copies of that screen's rows. A scene load starts a coroutine that
 * retries until the menus exist. Build then makes two screens per menu (the window and a friend
 * picker), four tab pages and a menu button, all held in one Ui object. Static fields share the
 * hotkey, a pending lobby size and unsaved preferences between both copies. Update runs each frame
 * and refreshes the open window once a second, rebuilding a list only when its key string changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Transporting;
using Il2CppSteamworks;
using Il2CppTMPro;
using U = UnityEngine.UI;
using BiggerLobbies.Utils;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Screen = UnityEngine.Screen;
using Slider = UnityEngine.UI.Slider;
using Text = UnityEngine.UI.Text;
using Toggle = UnityEngine.UI.Toggle;
using Transform = UnityEngine.Transform;
using Il2CppObject = Il2CppSystem.Object;
using Type = Il2CppSystem.Type;

namespace BiggerLobbies.Integrations
{
    // Host settings
    //
    // Built by cloning the game's own Settings screen. The clone loses its SettingsScreen component
    // and the game's scripts, keeps its tab bar and layout, and gets a plain MenuScreen back. Every
    // row is made by copying one of the settings screen's own rows.
    public static class HostSettingsMenu
    {
        /// <summary>
        /// The preference entry behind the hotkey. It is read only in Init, so a later edit to it
        /// has no effect until Init runs again.
        /// </summary>
        private static MelonPreferences_Entry<string> _keyEntry;
        /// <summary>
        /// The main menu's window. It is null until InjectLoop succeeds and is reset on each load
        /// of the menu scene, so Update skips it until the new copy is built.
        /// </summary>
        private static Ui _menu;
        /// <summary>
        /// The pause menu's window, handled the same way as _menu. The hotkey only ever opens this
        /// copy.
        /// </summary>
        private static Ui _pause;
        /// <summary>
        /// Also used at lower alpha for text selection in input boxes, and as the disabled colour
        /// of finished buttons.
        /// </summary>
        private static readonly Color Accent = new Color(0.281f, 0.527f, 0.755f, 1f); // the Play button
        private static readonly Color Grey = new Color(0.439f, 0.439f, 0.439f, 1f);   // a normal button
        /// <summary>
        /// Replaced by Init with the configured key. This is the key Update polls every frame.
        /// </summary>
        private static Key _key = Key.F6;
        /// <summary>
        /// Unscaled time after which a pending lobby size may be applied. Every slider change
        /// pushes it 0.6 s forward.
        /// </summary>
        private static float _applySizeAt;
        /// <summary>
        /// A value of -1 means nothing is pending. Any other value is a lobby size waiting for
        /// Update, and while it waits RefreshStatic leaves the size slider alone.
        /// </summary>
        private static int _pendingSize = -1;
        /// <summary>
        /// Unscaled time of the next list refresh. Actions set it to 0 so the very next Update
        /// refreshes, instead of waiting up to a second.
        /// </summary>
        private static float _nextRefresh;

        // One coroutine per menu at a time: [0] the main menu, [1] the pause menu.
        private static readonly bool[] _injecting = new bool[2];

        // Left inset of labels and avatars in a row.
        private const float LabelX = 12f;

        // Where a player's name begins after the avatar.
        private const float NameX = 52f;

        // Where a row's controls start, so they line up under each other.
        private const float ControlX = 200f;

        // Height of a row of controls.
        private const float RowH = 36f;

        // A player's avatar, and the height of buttons and headings.
        private const float AvatarS = 28f;

        // Length for new bans, chosen on the Access tab; null is forever.
        private static TimeSpan? _banLength;

        // Set while a slider changes a preference; saved once the mouse is let go.
        private static bool _prefsDirty;

        // The game's circle for status dots and its vertical gradient for the bottom fade.
        private static Sprite _circle;
        private static Sprite _fade;
        /// <summary>
        /// Set after the first scan so FindSprites doesn't walk every loaded sprite each time a
        /// page is built.
        /// </summary>
        private static bool _spritesSearched;

        /// <summary>
        /// The index of each name is its page index: 0 Players, 1 Access, 2 Lobby, 3 Saving.
        /// BuildMain, ShowTab and Open all rely on this order.
        /// </summary>
        private static readonly string[] TabNames = { "Players", "Access", "Lobby", "Saving" };

        /// <summary>
        /// Must run before the hotkey is used. Until then, _key stays F6.
        /// </summary>
        public static void Init(MelonPreferences_Category cat)
        {
            _keyEntry = cat.CreateEntry("HostPanelKey", "F6",
                "Host settings key",
                "Key that opens Host settings while you host a save. The same screen is in the pause menu and the main menu.");
            // A key is accepted only if it parses case-insensitively, isn't Key.None and is a
            // defined member. Enum.TryParse also accepts numeric strings that name no member, and
            // IsDefined rejects those. For example, " f7 " trims to "f7" and becomes Key.F7, while
            // "abc" or "None" falls back to F6.
            Key k;
            if (!(Enum.TryParse(_keyEntry.Value?.Trim(), true, out k) && k != Key.None) || !Enum.IsDefined(typeof(Key), k))
            {
                MelonLogger.Warning($"HostPanelKey '{_keyEntry.Value}' isn't a key name; using F6");
                k = Key.F6;
            }
            _key = k;
        }

        /// <summary>
        /// The scene "Menu" builds the main menu window and "Main" builds the pause menu window.
        /// The matching _injecting flag stops a second coroutine from starting for a menu while one
        /// is still running.
        /// </summary>
        public static void OnSceneLoaded(string scene)
        {
            if (scene == "Menu" && !_injecting[0])
            {
                // The previous scene's objects are gone, so the old window is dropped before a new
                // one is injected.
                _menu = null;
                _injecting[0] = true;
                MelonCoroutines.Start(InjectWhenReady(false));
                return;
            }
            if (scene == "Main" && !_injecting[1])
            {
                _pause = null;
                Whitelist.WarnIfEmpty(); // the whitelist doesn't survive a game
                _injecting[1] = true;
                MelonCoroutines.Start(InjectWhenReady(true));
            }
        }

        // The game builds its menus some time after the scene loads. Try every half second for a
        // minute, then give up without logging.
        private static IEnumerator InjectWhenReady(bool inGame)
        {
            // The finally block clears the menu's flag whether the loop succeeds, gives up after
            // its tries, or stops on an error, so the next scene load can inject again.
            try { foreach (object step in InjectLoop(inGame)) yield return step; }
            finally { _injecting[inGame ? 1 : 0] = false; }
        }

        private static IEnumerable<object> InjectLoop(bool inGame)
        {
            // 120 tries, half a second apart, make the minute. Each wait comes before its attempt,
            // and real-time waits keep working while the game's time scale is zero.
            for (int i = 0; i < 120; i++)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                Ui ui;
                // An exception stops the retries for good. A null result only means the menus
                // aren't built yet.
                try { ui = inGame ? InjectPause() : InjectMainMenu(); }
                catch (Exception e)
                {
                    MelonLogger.Error($"Couldn't add Host settings to the {(inGame ? "pause" : "main")} menu: {e}");
                    yield break;
                }
                if (ui == null) continue;
                // Storing the window here is what lets Update start driving it.
                if (inGame) _pause = ui; else _menu = ui;
                Log.Info($"Host settings added to the {(inGame ? "pause" : "main")} menu");
                yield break;
            }
        }

        // The main menu's Home screen is the one holding Bank/Panel.
        private static Ui InjectMainMenu()
        {
            // FindObjectsOfType with true also finds inactive screens. Both the Home screen and a
            // Settings screen with a SettingsScreen component must exist, otherwise null is
            // returned and InjectLoop retries.
            MenuScreen home = null;
            GameObject settings = null;
            foreach (MenuScreen s in UnityEngine.Object.FindObjectsOfType<MenuScreen>(true))
            {
                if (s.name == "Home" && s.transform.Find("Bank/Panel") != null) home = s;
                if (s.name == "Settings" && s.GetComponent<SettingsScreen>() != null) settings = s.gameObject;
            }
            if (home == null || settings == null) return null;
            return Build(home, settings, home.transform.Find("Bank/Panel"), false);
        }

        /// <summary>
        /// Null until the pause menu and its container exist. Each named child must be found, or
        /// the attempt is retried.
        /// </summary>
        private static Ui InjectPause()
        {
            PauseMenu pm = PauseMenu.Instance;
            if (pm == null || pm.Container == null) return null;
            MenuScreen menu = pm.Container.Find("Menu")?.GetComponent<MenuScreen>();
            GameObject settings = pm.Container.Find("SettingsScreen_Ingame")?.gameObject;
            Transform panel = pm.Container.Find("Menu/Bank/Panel");
            if (menu == null || settings == null || panel == null) return null;
            return Build(menu, settings, panel, true);
        }

        /// <summary>
        /// The order of steps matters. BuildMain needs the templates that the first CloneScreen
        /// keeps. SetupTabs needs the pages BuildMain made. Header reads ui.Tabs to place the
        /// status line. The picker is cloned after the window because the window becomes its
        /// previous screen.
        /// </summary>
        private static Ui Build(MenuScreen home, GameObject settings, Transform panel, bool inGame)
        {
            RemoveOld(settings.transform.parent, panel); // a previous visit's leftovers
            Ui ui = new Ui { InGame = inGame };
            // Only this clone keeps the tab bar and the templates. The picker's clone gets no
            // tabs, because its tabBar stays null.
            ui.Screen = CloneScreen(settings, home, "Host settings", ui, true);
            ui.Picker = CloneScreen(settings, ui.Screen, "Add from friends", ui, false);
            ui.PickerTitle = ui.Picker.transform.Find("Title").GetComponent<TextMeshProUGUI>();
            BuildMain(ui);
            SetupTabs(ui);
            Header(ui, ui.Screen, () => ui.Screen.Close(), true);
            Header(ui, ui.Picker, () => ui.Picker.Close(), false);
            // Both screens are activated once here. A screen whose parent is still inactive is
            // retried from Open.
            ActivateOnce(ui.Screen);
            ActivateOnce(ui.Picker);
            AddMenuButton(ui, panel);
            return ui;
        }

        /// <summary>
        /// Native pointers of screens already activated once, so later calls skip them.
        /// </summary>
        private static readonly HashSet<IntPtr> _awake = new HashSet<IntPtr>();

        /// <summary>
        /// The screen is switched on and, unless it is open, straight back off, so its components
        /// run their first activation. Nothing is recorded while the parent is inactive, which
        /// makes a later call try again.
        /// </summary>
        private static void ActivateOnce(MenuScreen s)
        {
            if (_awake.Contains(s.Pointer)) return;
            Transform holder = s.transform.parent;
            if (holder != null && !holder.gameObject.activeInHierarchy) return; // tried again later
            s.gameObject.SetActive(true);
            if (!s.IsOpen) s.gameObject.SetActive(false);
            _awake.Add(s.Pointer);
        }

        // A copy of the settings screen with its own title. 'keepTemplates' keeps the tab bar for
        // SetupTabs and four of the settings rows as templates for every row built here.
        private static MenuScreen CloneScreen(GameObject settings, MenuScreen previous, string title,
            Ui ui, bool keepTemplates)
        {
            // The source is switched off while it is copied, so the copy starts inactive and none
            // of its scripts run before they are stripped. The source's own active state is then
            // restored.
            bool wasActive = settings.activeSelf;
            settings.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(settings, settings.transform.parent);
            settings.SetActive(wasActive);
            go.name = "BiggerLobbies " + title;

            // The exit priority and the tab toggles are read now because the SettingsScreen
            // component is destroyed below.
            SettingsScreen src = go.GetComponent<SettingsScreen>();
            int exitPriority = src != null ? src.ExitInputPriority : 0;

            List<Toggle> tabButtons = new List<Toggle>();
            if (keepTemplates && src != null && src.Categories != null)
            {
                for (int i = 0; i < src.Categories.Length; i++)
                {
                    Toggle t = src.Categories[i]?.Toggle;
                    if (t != null) tabButtons.Add(t);
                }
            }
            // The tab bar is taken to be the parent of the first tab toggle, and only when there
            // are at least four tabs. Otherwise it is null, no tabs are kept, and SetupTabs shows
            // one long page.
            Transform tabBar = tabButtons.Count >= 4 ? tabButtons[0].transform.parent : null;

            // DestroyImmediate removes the component within this call, before Strip and
            // AddComponent run.
            if (src != null) UnityEngine.Object.DestroyImmediate(src);

            RectTransform rt = go.GetComponent<RectTransform>();
            // The window is a fixed 760 by 580, whatever size the settings screen was.
            rt.sizeDelta = new Vector2(760f, 580f);

            // Only the background, title and content stay, and whatever holds the tab bar.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                // Children are walked from the last index down, so destroying one doesn't shift
                // the ones still to be visited.
                Transform c = go.transform.GetChild(i);
                if (c.name == "Background" || c.name == "Title" || c.name == "Content") continue;
                // IsChildOf is also true when c is the tab bar itself, so any child that is the
                // bar or holds it survives.
                if (tabBar != null && tabBar.IsChildOf(c)) continue;
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }

            go.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = title;

            // Only Content's "Controls" child stays. Finding it activated below means the kept
            // layout is visible whichever settings category was showing.
            Transform content = go.transform.Find("Content");
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Transform c = content.GetChild(i);
                if (c.name != "Controls") UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            Transform controls = content.Find("Controls");
            controls.gameObject.SetActive(true);

            // A missing part of this path throws. InjectLoop logs that and stops retrying for this
            // menu.
            RectTransform layout = controls
                .Find("ControlsPanel/Scroll View/Viewport/Vertical Layout")
                .GetComponent<RectTransform>();
            var vlg = layout.GetComponent<VerticalLayoutGroup>();
            if (vlg != null)
            {
                // Padding is 20 left and right, 16 at the top and 40 at the bottom. The bottom
                // padding equals the height of the fade that BottomFade lays over the bottom edge.
                vlg.spacing = 4f;
                vlg.padding = new RectOffset(20, 20, 16, 40);
                vlg.childAlignment = TextAnchor.UpperLeft;
            }

            // The first four game tab buttons become this window's tabs; the rest go.
            if (tabBar != null)
            {
                // Tab buttons beyond the fourth are destroyed from the end. The first four go into
                // ui.Tabs in the settings screen's order.
                for (int i = tabButtons.Count - 1; i >= 4; i--)
                    UnityEngine.Object.DestroyImmediate(tabButtons[i].gameObject);
                for (int i = 0; i < 4; i++) ui.Tabs.Add(tabButtons[i]);
            }

            // Four existing rows are the templates; each new row is a copy of one of them.
            if (keepTemplates)
            {
                // The holder is inactive, so the templates never show or respond. Keep marks each
                // copy active, so copies made from a template start active once they are parented
                // elsewhere.
                GameObject holder = new GameObject("Templates");
                holder.SetActive(false);
                holder.transform.SetParent(go.transform, false);
                // The text template is the slider row's own label, and the button template is the
                // restore-default button inside a binding row. They must be copied before the loop
                // below empties the layout.
                ui.LabelT = Keep(layout.Find("SettingsLabel"), holder);
                ui.TextT = Keep(layout.Find("SettingsSlider/Label"), holder);
                ui.ButtonT = Keep(layout.Find("BindingLabel/RestoreDefault"), holder);
                ui.SliderT = Keep(layout.Find("SettingsSlider"), holder);
            }
            // After this, the layout holds nothing from the settings screen. Every row is added
            // later by BuildMain or FillPicker.
            for (int i = layout.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(layout.GetChild(i).gameObject);

            // Strip also reaches the templates under the holder, so copies made from them carry no
            // game scripts or listeners.
            Strip(go);
            // The new MenuScreen reuses the clone's CanvasGroup and MonoState. PreviousScreen is
            // the home screen for the window and the window for the picker.
            MenuScreen ms = go.AddComponent<MenuScreen>();
            ms.Group = go.GetComponent<CanvasGroup>();
            ms.State = go.GetComponent<Il2CppScheduleOne.State.MonoState>();
            ms.PreviousScreen = previous;
            // Keeps the settings screen's exit input priority.
            ms.ExitInputPriority = exitPriority;

            // The picker's clone sets PickerLayout instead, which FillPicker fills.
            if (keepTemplates) ui.Layout = layout; else ui.PickerLayout = layout;

            // The row width measured at runtime; an unusable reading falls back to 680.
            float w = layout.parent.GetComponent<RectTransform>().rect.width - 40f;
            // Row width is the viewport width minus the layout's 20 + 20 side padding. A 720-wide
            // viewport gives 680. A width of NaN or under 400, for example 0 before any layout has
            // run, gives 680.
            ui.RowW = float.IsNaN(w) || w < 400f ? 680f : w;
            return ms;
        }

        /// <summary>
        /// Copies one template row into the holder. A missing row throws, and InjectLoop catches
        /// and logs that.
        /// </summary>
        private static GameObject Keep(Transform t, GameObject holder)
        {
            if (t == null) throw new Exception("settings screen layout changed; a template is missing");
            GameObject c = UnityEngine.Object.Instantiate(t.gameObject, holder.transform);
            c.SetActive(true);
            return c;
        }

        // Keeps the game's scripts the clone needs, removes its other ones, and hides the selection
        // frames.
        private static readonly HashSet<string> KeepScripts =
            new HashSet<string> { "MenuScreen", "MonoState", "ButtonSound", "AudioSourceController", "CanvasGroupFader" };

        /// <summary>
        /// Only components whose Il2Cpp namespace starts with ScheduleOne or Il2CppScheduleOne are
        /// candidates for removal, and those named in KeepScripts stay. Unity UI, TextMeshPro and
        /// other components are untouched.
        /// </summary>
        private static void Strip(GameObject go)
        {
            Il2CppArrayBase<MonoBehaviour> all = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = all.Length - 1; i >= 0; i--)
            {
                MonoBehaviour m = all[i];
                // Entries that are already destroyed come back null and are skipped.
                if (m == null) continue;
                Type t = m.GetIl2CppType();
                string ns = t.Namespace ?? "";
                if (!ns.StartsWith("ScheduleOne") && !ns.StartsWith("Il2CppScheduleOne")) continue;
                if (KeepScripts.Contains(t.Name)) continue;
                UnityEngine.Object.DestroyImmediate(m);
            }
            // Both spellings of the frame's name are matched. The frames are switched off rather
            // than destroyed.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t.name == "Selected Frame" || t.name == "SelectedFrame") t.gameObject.SetActive(false);
            foreach (Button b in go.GetComponentsInChildren<Button>(true))
                b.onClick = new Button.ButtonClickedEvent();           // the copies' listeners belong to the settings screen
            // Sliders get fresh events for the same reason as the buttons above.
            foreach (Slider s in go.GetComponentsInChildren<Slider>(true))
                s.onValueChanged = new Slider.SliderEvent();
        }

        // A previous visit to this menu can leave 'HostSettings' buttons in Bank/Panel and
        // 'BiggerLobbies ...' screens beside the settings screen. Both go, and the panel gives back
        // the space the visible buttons took.
        private static void RemoveOld(Transform screens, Transform panel)
        {
            // Only active leftovers count. ShowMenuButton already shrank the panel for a hidden
            // button, so a hidden one has no space to give back.
            int gone = 0;
            float extra = 0f;
            // One button's step is the stock Settings button's height plus the panel's spacing, or
            // 2 with no layout group. For example, 40 + 6 = 46, so two visible leftovers shrink
            // the panel by 92.
            Transform stock = panel.Find("Settings");
            if (stock != null)
            {
                var rl = panel.GetComponent<VerticalLayoutGroup>();
                extra = stock.GetComponent<RectTransform>().rect.height
                      + (rl != null ? rl.spacing : 2f);
            }
            for (int i = panel.childCount - 1; i >= 0; i--)
            {
                Transform c = panel.GetChild(i);
                if (c.name != "HostSettings") continue;
                if (c.gameObject.activeSelf) gone++;
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            // Anything beside the settings screen named with the "BiggerLobbies " prefix that
            // CloneScreen gives its copies is removed.
            for (int i = screens.childCount - 1; i >= 0; i--)
            {
                Transform c = screens.GetChild(i);
                if (c.name.StartsWith("BiggerLobbies "))
                    UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            if (gone > 0 && extra > 0f)
            {
                // Moving the panel by (1 - pivot.y) times the lost height keeps its top edge in
                // place. With pivot 0.5 and 92 removed, the panel rises 46 and its top stays where
                // it was.
                RectTransform rt = panel.GetComponent<RectTransform>();
                float h = extra * gone;
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, rt.sizeDelta.y - h);
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x,
                    rt.anchoredPosition.y + (1f - rt.pivot.y) * h);
                Log.Info($"Removed {gone} leftover Host settings button(s) from an earlier visit to this menu");
            }
        }

        // A copy of the Settings button placed right after it. Its EventTrigger's click and submit
        // entries would still open the game's settings, so they are dropped.
        private static void AddMenuButton(Ui ui, Transform panel)
        {
            // Without a stock Settings button there is no menu button, and MenuButton stays null,
            // so ShowMenuButton does nothing for this window.
            Transform stock = panel.Find("Settings");
            if (stock == null)
            {
                MelonLogger.Warning("No Settings button to copy; Host settings is only on the F6 key");
                return;
            }
            // The copy is made inside the same panel and then moved to sit just after Settings.
            GameObject go = UnityEngine.Object.Instantiate(stock.gameObject, panel);
            go.name = "HostSettings";
            go.transform.SetSiblingIndex(stock.GetSiblingIndex() + 1);
            // Only text reading exactly "Settings" is renamed. Other text in the copy stays as it
            // was.
            foreach (TextMeshProUGUI t in go.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t.text == "Settings") t.text = "Host settings";
            var b = go.GetComponent<Button>();
            // A fresh event drops the copied listeners before Open is attached.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener((UnityEngine.Events.UnityAction)(() => Open(ui)));
            var trigger = go.GetComponent<UnityEngine.EventSystems.EventTrigger>();
            // Entries are removed from the end so RemoveAt doesn't skip any. Trigger entries of
            // other event types stay.
            if (trigger != null)
                for (int i = trigger.triggers.Count - 1; i >= 0; i--)
                {
                    var t = trigger.triggers[i].eventID;
                    if (t == UnityEngine.EventSystems.EventTriggerType.PointerClick
                        || t == UnityEngine.EventSystems.EventTriggerType.Submit)
                        trigger.triggers.RemoveAt(i);
                }
            ui.Panel = panel.GetComponent<RectTransform>();
            RectTransform rt = stock.GetComponent<RectTransform>();
            var layout = panel.GetComponent<VerticalLayoutGroup>();
            // This uses the same step formula as RemoveOld, so a leftover button here is later
            // removed with the right amount of space.
            ui.ButtonStep = rt.rect.height + (layout != null ? layout.spacing : 2f);
            // The baseline height and position are recorded before the panel is grown.
            // ShowMenuButton always sets the size from this baseline, so repeated toggles never
            // add up.
            ui.PanelH0 = ui.Panel.sizeDelta.y;
            ui.PanelY0 = ui.Panel.anchoredPosition.y;
            ui.MenuButton = go;
            // Set to false so the call below passes its unchanged-state check and actually grows
            // the panel.
            ui.ButtonShown = false;
            ShowMenuButton(ui, true);
        }

        // Shows or hides the button and grows or shrinks the panel by one button step.
        private static void ShowMenuButton(Ui ui, bool show)
        {
            // Update calls this every frame, so nothing is done when the state hasn't changed.
            if (ui.MenuButton == null || ui.Panel == null || ui.ButtonShown == show) return;
            ui.ButtonShown = show;
            ui.MenuButton.SetActive(show);
            // For example, with a baseline of 300 and a step of 46, the panel is 346 tall while
            // the button shows and 300 when it is hidden.
            float h = show ? ui.ButtonStep : 0f;
            ui.Panel.sizeDelta = new Vector2(ui.Panel.sizeDelta.x, ui.PanelH0 + h);
            // Keeps the panel's top edge where it was.
            ui.Panel.anchoredPosition = new Vector2(ui.Panel.anchoredPosition.x,
                ui.PanelY0 - (1f - ui.Panel.pivot.y) * h);
        }

        // ---- page construction ------------------------------------------------

        private static RectTransform Row(Ui ui, Transform parent, float h)
        {
            // A fixed-size row anchored at its parent's top left, RowW wide. Controls inside are
            // placed with Place, measured from the row's left edge.
            var go = new GameObject("Row");
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(ui.RowW, h);
            return rt;
        }

        // A container for rows. With a ContentSizeFitter its height is whatever its rows add up to.
        private static RectTransform Box(Ui ui, Transform parent, bool card = false)
        {
            // Rows keep their own sizes because the group controls neither width nor height. The
            // ContentSizeFitter then sets the box's height to the sum of the rows, so lists of any
            // length stack correctly.
            var go = new GameObject(card ? "Card" : "Box");
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(ui.RowW, 0);
            if (card)
            {
                // A faint background behind the rows, ignored by the layout and by clicks.
                var bgGo = new GameObject("Bg");
                var bg = bgGo.AddComponent<RectTransform>();
                bg.SetParent(rt, false);
                bg.anchorMin = Vector2.zero; bg.anchorMax = Vector2.one;
                bg.offsetMin = Vector2.zero; bg.offsetMax = Vector2.zero;
                // ignoreLayout keeps the background from being counted as a row. Clear and Stripe
                // skip children named "Bg" for the same reason.
                bgGo.AddComponent<U.LayoutElement>().ignoreLayout = true;
                var img = bgGo.AddComponent<U.Image>();
                // The button template's sprite gives the card the same shape as a button. The
                // colour makes it almost transparent.
                var src = ui.ButtonT.GetComponent<U.Image>();
                if (src != null)
                {
                    img.sprite = src.sprite;
                    img.type = src.type;
                    img.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
                }
                img.color = new Color(1f, 1f, 1f, 0.035f);
                img.raycastTarget = false;
            }
            var layout = go.AddComponent<VerticalLayoutGroup>();
            // Card boxes have no spacing and 4 px of padding above and below. Plain boxes and
            // pages space their rows 4 apart.
            layout.spacing = card ? 0 : 4;
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            if (card) layout.padding = new RectOffset(0, 0, 4, 4);
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            var fitter = go.AddComponent<U.ContentSizeFitter>();
            fitter.verticalFit = U.ContentSizeFitter.FitMode.PreferredSize;
            return rt;
        }

        /// <summary>
        /// Anchors to the parent's left edge at its vertical middle. x is measured from that edge,
        /// and y starts at 0. Callers wanting two lines shift anchoredPosition.y afterwards, for
        /// example +8 and -10.
        /// </summary>
        private static void Place(RectTransform rt, float x, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0, 0.5f);
            rt.pivot = new Vector2(0, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0);
            rt.sizeDelta = new Vector2(w, h);
        }

        // A single-line label copied from the template, placed at x in the row.
        private static TextMeshProUGUI Text(Ui ui, Transform row, string s, float x, float w,
            Color? color = null, float size = 14f, bool plain = false)
        {
            // Every label is 30 high. With plain set, rich text is off, so a player name
            // containing tags shows as typed.
            var go = UnityEngine.Object.Instantiate(ui.TextT, row);
            go.name = "Text";
            var t = go.GetComponent<TextMeshProUGUI>();
            Place(go.GetComponent<RectTransform>(), x, w, 30f);
            t.richText = !plain;
            t.text = s;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            if (color.HasValue) t.color = color.Value;
            return t;
        }

        /// <summary>
        /// Returns early once a search has run, unless the circle it found has since been
        /// destroyed. A circle that was never found is not searched for again. For each sprite, the
        /// first match by name wins.
        /// </summary>
        private static void FindSprites()
        {
            if (_spritesSearched && (_circle == null || !_circle.WasCollected)) return;
            _spritesSearched = true;
            _circle = null;
            _fade = null;
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (s == null) continue;
                if (_circle == null && s.name == "Circle") _circle = s;
                if (_fade == null && s.name == "Vertical gradient") _fade = s;
            }
        }

        // A heading above a group of controls, with a gap above it. 'first' for the heading that
        // opens a tab, which needs no gap.
        private static TextMeshProUGUI Section(Ui ui, Transform parent, string s, out RectTransform row,
            bool first = false)
        {
            // The heading row is AvatarS high. The text is returned so callers can update counts,
            // and the row comes out so a button can be placed at its right.
            if (!first) Spacer(ui, parent, 16f);
            row = Row(ui, parent, AvatarS);
            row.name = "Section " + s;
            var go = UnityEngine.Object.Instantiate(ui.LabelT, row);
            go.name = "Heading";
            Place(go.GetComponent<RectTransform>(), 10f, 360f, AvatarS);
            var t = go.GetComponent<TextMeshProUGUI>();
            t.text = s;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            return t;
        }

        /// <summary>
        /// For example, ("Banned", 3) gives the name followed by a grey 3, and a count of 0 gives
        /// just the name. The heading needs rich text for the colour tag.
        /// </summary>
        private static string Heading(string name, int count) =>
            count > 0 ? $"{name}  <color=#8C8C8C>{count}</color>" : name;

        // A button copied from the template; a failing action is logged rather than thrown.
        private static Button Btn(Ui ui, Transform row, string label, float x, float w, Action onClick)
        {
            // The template's text is the first TextMeshProUGUI found under the copy. The click
            // listener is the only one the button has.
            var go = UnityEngine.Object.Instantiate(ui.ButtonT, row);
            go.name = "Button " + label;
            Place(go.GetComponent<RectTransform>(), x, w, AvatarS);
            var t = go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (t != null)
            {
                t.text = label;
                t.enableWordWrapping = false;
                t.fontSize = 14f;
            }
            var button = go.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener((UnityEngine.Events.UnityAction)(() =>
            {
                try { onClick(); }
                catch (Exception e) { MelonLogger.Error($"Host settings button '{label}' failed: {e}"); }
            }));
            return button;
        }

        /// <summary>
        /// x = RowW - fromRight - w. With RowW 680, Kick (fromRight 128, width 100) spans 452 to
        /// 552 and Ban (0, 120) spans 560 to 680, leaving an 8 px gap.
        /// </summary>
        private static Button RightBtn(Ui ui, Transform row, string label, float fromRight, float w,
            Action onClick)
            => Btn(ui, row, label, ui.RowW - fromRight - w, w, onClick);

        private static void SetLabel(Button b, string s)
        {
            var t = b.GetComponentInChildren<TextMeshProUGUI>(true);
            if (t != null) t.text = s;
        }

        // Sets the normal-state colour, which the Button uses over the image's own colour.
        private static void Highlight(Button b, bool on)
        {
            // selectedColor is set too. Otherwise a button left selected after a click would show
            // a different colour from the one chosen here.
            ColorBlock c = b.colors;
            c.normalColor = on ? Accent : Grey;
            c.selectedColor = c.normalColor;
            b.colors = c;
        }

        /// <summary>
        /// The disabled colour becomes Accent, so a finished button reads as done rather than
        /// greyed out.
        /// </summary>
        private static void Done(Button b, string label)
        {
            SetLabel(b, label);
            ColorBlock c = b.colors;
            c.disabledColor = Accent;
            b.colors = c;
            b.interactable = false;
        }

        /// <summary>
        /// Even a height of 0 adds one gap of the parent's spacing, which is how the Spacer(…, 0)
        /// calls separate a heading from its first row.
        /// </summary>
        private static void Spacer(Ui ui, Transform parent, float h)
        {
            var row = Row(ui, parent, h);
            row.name = "Spacer";
        }

        // A small grey line of text in a row of its own.
        private static TextMeshProUGUI Hint(Ui ui, Transform parent, string s, float x = ControlX)
        {
            // A 20-high row whose text runs from x to the end of the row, in muted 12 pt.
            var row = Row(ui, parent, 20f);
            row.name = "Hint";
            return Text(ui, row, s, x, ui.RowW - x, Muted, 12f, false);
        }

        // The clone keeps the game's tab bar; its four tabs switch this window's pages.
        private static void SetupTabs(Ui ui)
        {
            if (ui.Tabs.Count < 4)
            {
                // The clone's own tab bar disappeared: show the whole page instead of a blank window.
                foreach (GameObject p in ui.Pages) p.SetActive(true);
                MelonLogger.Warning("Host settings: the game's tab bar wasn't found; showing one long page");
                return;
            }
            for (int i = 0; i < 4; i++)
            {
                // idx copies i, so each listener keeps its own tab index rather than the loop's
                // final value.
                int idx = i;
                Toggle tab = ui.Tabs[i];
                tab.gameObject.name = "Tab " + TabNames[i];
                var label = tab.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null)
                {
                    label.text = TabNames[i];
                    label.enableWordWrapping = false;
                    label.overflowMode = TextOverflowModes.Overflow;
                }
                ui.TabLabels.Add(label);
                // A fresh event drops the settings screen's listeners. Only turning a tab on does
                // anything, since ShowTab switches the others off without notifying.
                tab.onValueChanged = new Toggle.ToggleEvent();
                tab.onValueChanged.AddListener((UnityEngine.Events.UnityAction<bool>)((bool on) =>
                {
                    if (on) ShowTab(ui, idx);
                }));
            }
            // The window starts on Players. Open then picks the tab for each menu.
            ShowTab(ui, 0);
        }

        private static void ShowTab(Ui ui, int i)
        {
            // With fewer than four tabs, every page stays visible whatever index is passed.
            ui.Tab = i;
            for (int p = 0; p < ui.Pages.Count; p++)
                ui.Pages[p].SetActive(ui.Tabs.Count < 4 || p == i);
            for (int t = 0; t < ui.Tabs.Count; t++)
                ui.Tabs[t].SetIsOnWithoutNotify(t == i);
            // SetActive doesn't rebuild layout straight away. Rebuilt now, and once more next
            // frame for anything that measures its own text.
            RelayoutPage(ui, i);
            MelonCoroutines.Start(RelayoutNextFrame(ui, i));
            // Each tab opens at the top.
            var scroll = ui.Layout.GetComponentInParent<ScrollRect>();
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
        }

        // A tab's height comes from its content, and some of that content measures itself. Every
        // layout group under the page is rebuilt, innermost first, then the page and the list.
        private static void RelayoutPage(Ui ui, int i)
        {
            // Layout groups are rebuilt from the last one found to the first, skipping the page's
            // own group, then the page, then the scroll list. Any exception is swallowed, so a
            // layout failure never breaks tab switching.
            try
            {
                if (i < 0 || i >= ui.Pages.Count) return;
                var page = ui.Pages[i].GetComponent<RectTransform>();
                Il2CppArrayBase<U.LayoutGroup> groups = page.GetComponentsInChildren<U.LayoutGroup>(true);
                for (int g = groups.Length - 1; g >= 0; g--)
                {
                    var rt = groups[g].GetComponent<RectTransform>();
                    if (rt != null && rt != page) U.LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
                }
                U.LayoutRebuilder.ForceRebuildLayoutImmediate(page);
                U.LayoutRebuilder.ForceRebuildLayoutImmediate(ui.Layout);
            }
            catch { }
        }

        /// <summary>
        /// Waits one frame and is skipped if another tab was chosen in the meantime.
        /// </summary>
        private static IEnumerator RelayoutNextFrame(Ui ui, int i)
        {
            yield return null;
            if (ui.Tab == i) RelayoutPage(ui, i);
        }

        // The Players tab shows how many are in the game.
        private static void RefreshTabLabels(Ui ui)
        {
            // Needs all four labels. A tab without text stores a null label, which the check below
            // skips.
            if (ui.TabLabels.Count < 4) return;
            // For example, three players give "Players 3", and none gives plain "Players".
            int p = HostPlayers.List().Count;
            if (ui.TabLabels[0] != null)
                ui.TabLabels[0].text = p > 0 ? $"Players {p}" : "Players";
        }

        private static readonly Color Playing = new Color(0.44f, 0.84f, 0.38f, 1f);
        private static readonly Color OnlineDot = new Color(0.44f, 0.84f, 0.38f, 1f);
        private static readonly Color Blocked = new Color(0.86f, 0.36f, 0.32f, 1f);

        /// <summary>
        /// A 24 px avatar with no status dot, used for crew members and in the taken-items rows.
        /// </summary>
        private static void MiniAvatar(Transform row, ulong steamId, float x)
        {
            var go = new GameObject("Mini");
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(row, false);
            Place(rt, x, 24f, 24f);
            var img = go.AddComponent<U.RawImage>();
            img.raycastTarget = false;
            Avatars.Show(img, steamId);
        }

        // A player's avatar at the row's left, with a status dot over its corner.
        private static void Avatar(Transform row, ulong steamId, Color? dot)
        {
            var go = new GameObject("Avatar");
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(row, false);
            Place(rt, LabelX, AvatarS, AvatarS);
            var img = go.AddComponent<U.RawImage>();
            img.raycastTarget = false;
            Avatars.Show(img, steamId);
            // The dot is drawn only when a colour was passed and the game's circle sprite was
            // found.
            if (!dot.HasValue || _circle == null) return;
            // Both circles sit 3 px in from the avatar's bottom-right corner. The 16 px ring is
            // added first and the 11 px coloured dot after it, so the dot draws on top.
            foreach ((float size, Color colour) in new (float, Color)[]
                     {
                         (16f, new Color(0.1f, 0.1f, 0.1f, 1f)), // a ring, so the dot reads on the avatar
                         (11f, dot.Value)
                     })
            {
                var d = new GameObject("Dot");
                var drt = d.AddComponent<RectTransform>();
                drt.SetParent(rt, false);
                drt.anchorMin = drt.anchorMax = new Vector2(1f, 0f);
                drt.pivot = new Vector2(0.5f, 0.5f);
                drt.anchoredPosition = new Vector2(-3f, 3f);
                drt.sizeDelta = new Vector2(size, size);
                var i = d.AddComponent<U.Image>();
                i.sprite = _circle;
                i.color = colour;
                i.raycastTarget = false;
            }
        }

        // Banned, playing or online; no dot for anyone else.
        private static Color? DotFor(ulong id)
        {
            // Bans are checked first, so a banned friend who is online still shows red.
            if (BanList.IsBanned(id)) return Blocked;
            switch (Friends.StateOf(id))
            {
                case Friends.Presence.Playing: return Playing;
                case Friends.Presence.Online: return OnlineDot;
                default: return null;
            }
        }

        // Back at the top left, a close button at the top right, and a status line under the title.
        private static void Header(Ui ui, MenuScreen screen, Action back, bool main)
        {
            // The Back button is placed 20 px from the left and 32 px below the top, overriding
            // the position Btn gave it.
            Button b = Btn(ui, screen.transform, "Back", 0, 88, back);
            var rb = b.GetComponent<RectTransform>();
            rb.anchorMin = rb.anchorMax = new Vector2(0, 1);
            rb.pivot = new Vector2(0, 0.5f);
            rb.anchoredPosition = new Vector2(20, -32);
            rb.sizeDelta = new Vector2(88, AvatarS);
            // Closes both windows, and in game resumes from the pause menu too.
            Button x = Btn(ui, screen.transform, "×", 0, RowH, () => CloseAll(ui));
            var rx = x.GetComponent<RectTransform>();
            rx.anchorMin = rx.anchorMax = new Vector2(1, 1);
            rx.pivot = new Vector2(1, 0.5f);
            rx.anchoredPosition = new Vector2(-20, -32);
            rx.sizeDelta = new Vector2(RowH, AvatarS);
            // The close button's text is enlarged to 22 pt with normal style.
            var t = x.GetComponentInChildren<TextMeshProUGUI>(true);
            if (t != null) { t.fontSize = 22f; t.fontStyle = FontStyles.Normal; }
            // The title is moved to 28 px below the top, level with the Back and close buttons.
            var rt = screen.transform.Find("Title").GetComponent<RectTransform>();
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -28);

            var go = UnityEngine.Object.Instantiate(ui.TextT, screen.transform);
            go.name = "Status";
            var rs = go.GetComponent<RectTransform>();
            // Only the main window with a working tab bar gets the top-right status line.
            // Otherwise it is a centred band inset 140 px from each side, because stretched
            // anchors with a size of -280 leave that margin.
            if (main && ui.Tabs.Count >= 4)
            {
                // Right-aligned at the top right, clear of the tab bar.
                rs.anchorMin = rs.anchorMax = new Vector2(1, 1);
                rs.pivot = new Vector2(1f, 0.5f);
                rs.anchoredPosition = new Vector2(-24, -66);
                rs.sizeDelta = new Vector2(320, 20);
            }
            else
            {
                rs.anchorMin = new Vector2(0, 1);
                rs.anchorMax = new Vector2(1, 1);
                rs.pivot = new Vector2(0.5f, 0.5f);
                rs.anchoredPosition = new Vector2(0, -56);
                rs.sizeDelta = new Vector2(-280, 18);
            }
            var tm = go.GetComponent<TextMeshProUGUI>();
            tm.text = "";
            tm.fontSize = 12f;
            tm.color = Muted;
            tm.richText = false;
            tm.alignment = (main && ui.Tabs.Count >= 4) ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.Center;
            tm.enableWordWrapping = false;
            tm.overflowMode = TextOverflowModes.Ellipsis;
            // The window's line is filled by SetStatus and the picker's by FillPicker.
            if (main) ui.Status = tm; else ui.PickerStatus = tm;
        }

        // A dark gradient at the bottom of the scroll area, using the game's own sprite.
        private static void BottomFade(Transform layout)
        {
            // The layout's grandparent is the scroll view. The fade is stretched along its bottom,
            // 40 high, flush left and 12 px short of the right edge. Nothing is added if the
            // gradient sprite wasn't found.
            if (_fade == null) return;
            Transform screen = layout.parent?.parent;
            if (screen == null) return;
            var go = new GameObject("Fade");
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(screen, false);
            rt.anchorMin = new Vector2(0, 0);
            rt.anchorMax = new Vector2(1, 0);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(-6, 0);
            rt.sizeDelta = new Vector2(-12, 40);
            var img = go.AddComponent<U.Image>();
            img.sprite = _fade;
            img.color = new Color(0.08f, 0.08f, 0.08f, 0.9f);
            img.raycastTarget = false;
        }

        /// <summary>
        /// The picker closes first, then the window. Each step has its own try, so one failure
        /// doesn't stop the rest.
        /// </summary>
        private static void CloseAll(Ui ui)
        {
            try { if (ui.Picker.IsOpen) ui.Picker.Close(); } catch { }
            try { if (ui.Screen.IsOpen) ui.Screen.Close(); } catch { }
            if (ui.InGame)
            {
                try
                {
                    PauseMenu pm = PauseMenu.Instance;
                    if (pm != null && pm.IsPaused) pm.Resume();
                }
                catch { }
            }
        }

        /// <summary>
        /// Any mode other than Private and Open gets the friends text.
        /// </summary>
        private static string PrivacyHint(LobbyPrivacy.Mode m) => m switch
        {
            LobbyPrivacy.Mode.Private => "Only people you invite can join",
            LobbyPrivacy.Mode.Open => "Listed in Steam's lobby search for anyone to find",
            _ => "Steam friends can use Join Game, and anyone you invite can join"
        };

        /// <summary>
        /// Pages are created in tab order but filled Lobby, Access, Players, Access again, then
        /// Saving. Within a page, rows appear in call order, so the whitelist and crews come before
        /// the bans on Access.
        /// </summary>
        private static void BuildMain(Ui ui)
        {
            FindSprites();

            RectTransform page = ui.Layout;

            // One page per tab, holding its sections. Which page shows is all a tab does.
            for (int p = 0; p < 4; p++)
            {
                var sec = Box(ui, page, false);
                sec.name = "Page " + TabNames[p];
                ui.Pages.Add(sec.gameObject);
            }
            // A local helper that returns a page's transform by tab index.
            Transform P(int i) => ui.Pages[i].transform;

            // Lobby tab: who can join, lobby size and Discord.
            Transform lobbyTab = P(2);
            RectTransform card;
            // card here receives the heading row. The Lobby heading gets no button.
            Section(ui, lobbyTab, "Lobby", out card, true);

            Spacer(ui, lobbyTab, 0);
            RectTransform priv = Row(ui, lobbyTab, RowH);
            Text(ui, priv, "Who can join", LabelX, 180f, null, 14f);
            float px = ControlX;
            // There is one button per privacy mode, 128 apart (120 wide plus an 8 gap). The first
            // three sit at x 200, 328 and 456.
            foreach (LobbyPrivacy.Mode m in Enum.GetValues(typeof(LobbyPrivacy.Mode)))
            {
                Button b = Btn(ui, priv, LobbyPrivacy.Label(m), px, 120f,
                    () => { SetStatus(ui, LobbyPrivacy.Set(m)); RefreshStatic(ui); });
                ui.PrivacyButtons.Add((b, m));
                px += 128f;
            }
            ui.PrivacyHint = Hint(ui, lobbyTab, "", ControlX);

            // Lobby size: a copy of the game's own slider row.
            GameObject sizeGo = UnityEngine.Object.Instantiate(ui.SliderT, lobbyTab);
            sizeGo.name = "LobbySize";
            var sizeRt = sizeGo.GetComponent<RectTransform>();
            sizeRt.anchorMin = sizeRt.anchorMax = new Vector2(0, 1);
            sizeRt.pivot = new Vector2(0, 1);
            sizeRt.sizeDelta = new Vector2(ui.RowW, RowH);
            var sizeLabel = sizeGo.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            sizeLabel.text = "Lobby size";
            Place(sizeLabel.GetComponent<RectTransform>(), LabelX, 180f, RowH - 6);
            ui.Size = sizeGo.GetComponentInChildren<Slider>(true);
            var sizeRect = ui.Size.GetComponent<RectTransform>();
            Place(sizeRect, ControlX, 376f, 20);
            ui.SizeValue = ui.Size.transform.Find("Value").GetComponent<TextMeshProUGUI>();
            var svr = ui.SizeValue.GetComponent<RectTransform>();
            svr.anchorMin = svr.anchorMax = new Vector2(1, 0.5f);
            svr.pivot = new Vector2(0, 0.5f);
            svr.anchoredPosition = new Vector2(16, 0);
            svr.sizeDelta = new Vector2(48, RowH - 6);
            ui.SizeValue.alignment = TextAlignmentOptions.MidlineLeft;
            // The new listener is attached only after the range and value are set, so adjusting
            // them doesn't touch the pending size.
            ui.Size.onValueChanged = new Slider.SliderEvent();
            ui.Size.wholeNumbers = true;
            ui.Size.minValue = LobbySize.Min;
            ui.Size.maxValue = LobbySize.Max;
            ui.Size.SetValueWithoutNotify(LobbySize.MaxPlayers);
            ui.Size.onValueChanged.AddListener((UnityEngine.Events.UnityAction<float>)((float v) =>
            {
                // For example, dragging to 12.4 stores 12 and shows it at once. Update applies it
                // 0.6 s after the last change, once the mouse is up.
                _pendingSize = Mathf.RoundToInt(v);
                _applySizeAt = Time.unscaledTime + 0.6f; // applied once it stops moving
                ui.SizeValue.text = _pendingSize.ToString();
            }));
            ui.SizeHint = Hint(ui, lobbyTab, "", ControlX);

            Section(ui, lobbyTab, "Discord", out card, false);
            Hint(ui, lobbyTab, "Shown under 'Playing Schedule I' on your Discord profile while the game runs", LabelX);
            Spacer(ui, lobbyTab, 4);
            // The first Discord row must stay Rich presence. RefreshStatic keeps the first row
            // enabled and greys the others while presence is off.
            DiscordRow(ui, lobbyTab, "Rich presence", () => DiscordPresence.Enabled, v => DiscordPresence.Enabled = v);
            DiscordRow(ui, lobbyTab, "Player count", () => DiscordPresence.ShowPlayers, v => DiscordPresence.ShowPlayers = v);
            DiscordRow(ui, lobbyTab, "Lobby type", () => DiscordPresence.ShowLobbyType, v => DiscordPresence.ShowLobbyType = v);
            DiscordRow(ui, lobbyTab, "Save name", () => DiscordPresence.ShowSaveName, v => DiscordPresence.ShowSaveName = v);
            ui.DiscordHint = Hint(ui, lobbyTab, "");

            // Access tab: whitelist, saved crews and bans.

            Transform whiteTab = P(1);
            ui.WhiteHeading = Section(ui, whiteTab, "Whitelist", out card, true);
            // Sits at the right of the Whitelist heading row.
            RightBtn(ui, card, "Add friends", 0f, 140f, () => OpenPicker(ui, true));
            Spacer(ui, whiteTab, 0f);
            RectTransform onOff = Row(ui, whiteTab, RowH);
            Text(ui, onOff, "Only listed players", LabelX, 180f, null, 14f);
            ui.WlOff = Btn(ui, onOff, "Off", ControlX, 120f,
                () => { Whitelist.SetEnabled(false); SetStatus(ui, "Whitelist off"); RefreshStatic(ui); _nextRefresh = 0f; });
            // On starts at 328, ControlX plus the 120-wide Off and an 8 gap, the same as every
            // Off/On pair.
            ui.WlOn = Btn(ui, onOff, "On", 328f, 120f,
                () => { Whitelist.SetEnabled(true); SetStatus(ui, "Whitelist on. Players already here stay"); RefreshStatic(ui); _nextRefresh = 0f; });
            Hint(ui, whiteTab, "Starts empty each game. Bans always win");

            Spacer(ui, whiteTab, 4f);
            // A card that RefreshLists fills with one row per whitelisted player.
            ui.White = Box(ui, whiteTab, card: true);

            // Saved crews: named copies of the whitelist that can be loaded back.
            ui.CrewsHeading = Section(ui, whiteTab, "Saved crews", out card, false);
            Spacer(ui, whiteTab, 0);
            RectTransform crewSave = Row(ui, whiteTab, RowH);
            Text(ui, crewSave, "Save whitelist as", LabelX, 180f, null, 14f);
            // The box leaves 152 px at the right for the 140-wide Save crew button and a 12 gap.
            // With RowW 680, that makes it 328 wide.
            ui.CrewName = InputBox(ui, crewSave, ControlX, ui.RowW - ControlX - 152f, "Crew name", 24);
            RightBtn(ui, crewSave, "Save crew", 0f, 140f, () =>
            {
                // SaveCurrent gets the typed name, or "" with no box. Its returned text becomes
                // the status, and the box is cleared for the next name.
                SetStatus(ui, Crews.SaveCurrent(ui.CrewName?.text ?? ""));
                if (ui.CrewName != null) ui.CrewName.text = "";
                _nextRefresh = 0f;
            });
            Hint(ui, whiteTab, "Loading a crew replaces the whitelist with it and turns the whitelist on");
            Spacer(ui, whiteTab, 4f);
            ui.CrewList = Box(ui, whiteTab, card: true);

            // Players tab: who's in the game, who left with items, and what was taken from them.
            Transform playersTab = P(0);
            ui.PlayersHeading = Section(ui, playersTab, "In the game", out card, true);
            Hint(ui, playersTab, "Kick lets them rejoin. Ban keeps them out for the ban length set on Access. Players with BiggerLobbies are told why", LabelX);
            Spacer(ui, playersTab, 4f);
            ui.Players = Box(ui, playersTab, card: true);

            ui.DepartedHeading = Section(ui, playersTab, "Left the game", out card, false);
            Hint(ui, playersTab, "Saved players who aren't here and still carry items. Take items moves their items and cash to you", LabelX);
            Spacer(ui, playersTab, 4f);
            ui.Departed = Box(ui, playersTab, card: true);
            ui.TakenHeading = Section(ui, playersTab, "Taken items", out card, false);
            Hint(ui, playersTab, "What you took in this save. Give back returns what you still carry to their empty slots. Originals are backed up in UserData/BiggerLobbies/Taken", LabelX);
            Spacer(ui, playersTab, 4f);
            ui.TakenList = Box(ui, playersTab, card: true);

            // The same page as the whitelist, so the ban section follows the saved crews on
            // Access.
            Transform blackTab = P(1);
            ui.BlackHeading = Section(ui, blackTab, "Banned", out card, false);
            RightBtn(ui, card, "Ban friends", 0f, 140f, () => OpenPicker(ui, false));
            Spacer(ui, blackTab, 0f);
            RectTransform banLen = Row(ui, blackTab, RowH);
            Text(ui, banLen, "Ban length", LabelX, 180f, null, 14f);
            float lx = ControlX;
            // One button per ban length, 108 apart. Each click sets _banLength, which later bans
            // from both the player list and the picker use.
            foreach ((string label, TimeSpan? value) in BanLength.Options)
            {
                Button b = Btn(ui, banLen, label, lx, 100f, () => { _banLength = value; SetStatus(ui, "New bans: " + label.ToLowerInvariant()); RefreshStatic(ui); });
                ui.BanLenButtons.Add((b, value));
                lx += 108f;
            }
            // The reason a banned player is shown. Optional; it clears once a ban uses it.
            RectTransform banReason = Row(ui, blackTab, RowH);
            Text(ui, banReason, "Ban reason", LabelX, 180f, null, 14f);
            // The box runs to the end of the row and takes up to 40 characters.
            ui.BanReason = InputBox(ui, banReason, ControlX, ui.RowW - ControlX, "Reason (optional)", 40);
            Hint(ui, blackTab, "Used for the next ban, then the reason clears. Players with BiggerLobbies see it. Bans are saved between games and end on their own");
            Spacer(ui, blackTab, 4f);
            ui.Black = Box(ui, blackTab, card: true);

            // Saving tab.
            Transform savingTab = P(3);
            Section(ui, savingTab, "Autosave", out card, true);
            RightBtn(ui, card, "Save now", 0f, 140f, () => { SetStatus(ui, AutoSave.SaveNow()); _nextRefresh = 0f; });

            Spacer(ui, savingTab, 0);
            RectTransform worldRow = Row(ui, savingTab, RowH);
            Text(ui, worldRow, "World saves", LabelX, 180f, null, 14f);
            // Unlike the sliders below, these buttons save the preferences immediately.
            ui.WorldOff = Btn(ui, worldRow, "Off", ControlX, 120f, () =>
            {
                AutoSave.WorldEnabled = false;
                MelonPreferences.Save();
                SetStatus(ui, "World autosave off");
                RefreshStatic(ui);
            });
            ui.WorldOn = Btn(ui, worldRow, "On", 328f, 120f, () =>
            {
                AutoSave.WorldEnabled = true;
                MelonPreferences.Save();
                SetStatus(ui, "World autosave on");
                RefreshStatic(ui);
            });
            // Dragging only marks the preferences dirty; Update saves them once the mouse is let go.
            ui.WorldEvery = SliderRow(ui, savingTab, "Every", 1, 60, AutoSave.WorldMinutes, out ui.WorldValue, v =>
            {
                AutoSave.WorldMinutes = v;
                ui.WorldValue.text = $"{v} min";
                _prefsDirty = true;
            });

            RectTransform plrRow = Row(ui, savingTab, RowH);
            Text(ui, plrRow, "Player saves", LabelX, 180f, null, 14f);
            ui.PlayersOff = Btn(ui, plrRow, "Off", ControlX, 120f, () =>
            {
                AutoSave.PlayersEnabled = false;
                MelonPreferences.Save();
                SetStatus(ui, "Player saves off");
                RefreshStatic(ui);
            });
            ui.PlayersOn = Btn(ui, plrRow, "On", 328f, 120f, () =>
            {
                AutoSave.PlayersEnabled = true;
                MelonPreferences.Save();
                SetStatus(ui, "Player saves on");
                RefreshStatic(ui);
            });
            // Range 10 to 300 seconds, handled like the world slider.
            ui.PlayersEvery = SliderRow(ui, savingTab, "Every", 10, 300, AutoSave.PlayerSeconds, out ui.PlayersValue, v =>
            {
                AutoSave.PlayerSeconds = v;
                ui.PlayersValue.text = $"{v} s";
                _prefsDirty = true;
            });

            ui.LastSave = Hint(ui, savingTab, "");

            // The fade is added once, over the scroll area.
            BottomFade(page);
            // Syncs highlights, hints and sliders with the current settings before the window is
            // first shown.
            RefreshStatic(ui);
        }

        // An Off/On pair for one Discord setting. 'get' is read on every refresh.
        private static void DiscordRow(Ui ui, Transform parent, string label, Func<bool> get, Action<bool> set)
        {
            RectTransform row = Row(ui, parent, RowH);
            Text(ui, row, label, LabelX, 180f, null, 14f);
            Button off = Btn(ui, row, "Off", ControlX, 120f, () =>
            {
                set(false);
                SetStatus(ui, $"Discord: {label.ToLowerInvariant()} off");
                RefreshStatic(ui);
            });
            Button on = Btn(ui, row, "On", 328f, 120f, () =>
            {
                set(true);
                SetStatus(ui, $"Discord: {label.ToLowerInvariant()} on");
                RefreshStatic(ui);
            });
            // Each getter is stored with its buttons so RefreshStatic can recolour them. The first
            // entry's getter marks the Rich presence row.
            ui.DiscordToggles.Add((off, on, get));
        }

        /// <summary>
        /// Null is shown as empty. Nothing happens before Header has made the status line.
        /// </summary>
        private static void SetStatus(Ui ui, string s)
        {
            if (ui.Status != null) ui.Status.text = s ?? "";
        }

        /// <summary>
        /// Recolours buttons and updates hints, slider positions and value texts without rebuilding
        /// any rows. This is cheap enough for the once-a-second refresh and after every click.
        /// </summary>
        private static void RefreshStatic(Ui ui)
        {
            foreach ((Button b, LobbyPrivacy.Mode m) in ui.PrivacyButtons) Highlight(b, LobbyPrivacy.Current == m);
            foreach ((Button b, TimeSpan? v) in ui.BanLenButtons)
            {
                // Null equals null, so with _banLength null the forever option is the one
                // selected, and it shows in Danger. Any other selected length shows in Accent.
                bool sel = v == _banLength;
                ColorBlock c = b.colors;
                c.normalColor = sel ? (v == null ? Danger : Accent) : Grey;
                c.selectedColor = c.normalColor;
                b.colors = c;
            }
            if (ui.PrivacyHint != null) ui.PrivacyHint.text = PrivacyHint(LobbyPrivacy.Current);
            Highlight(ui.WlOff, !Whitelist.Enabled);
            Highlight(ui.WlOn, Whitelist.Enabled);
            Highlight(ui.WorldOff, !AutoSave.WorldEnabled);
            Highlight(ui.WorldOn, AutoSave.WorldEnabled);
            foreach ((Button off, Button on, Func<bool> get) in ui.DiscordToggles)
            {
                bool v = get();
                Highlight(off, !v);
                Highlight(on, v);
                // The stored getter is the same delegate object as the first row's, so only the
                // Rich presence row matches. The other rows become non-interactable while presence
                // is off.
                bool enabled = DiscordPresence.Enabled || get == ui.DiscordToggles[0].Get; // sub-toggles grey out while presence is off
                off.interactable = enabled;
                on.interactable = enabled;
            }
            if (ui.DiscordHint != null)
                ui.DiscordHint.text = !DiscordPresence.Enabled ? "Nothing is sent to Discord"
                    : DiscordPresence.Status == "Connected"
                        ? (DiscordPresence.ShowSaveName
                            ? "Connected. Your organisation's name is visible to anyone who can see your profile"
                            : "Connected")
                        : "Discord isn't running on this PC. It connects when it starts";
            Highlight(ui.PlayersOff, !AutoSave.PlayersEnabled);
            Highlight(ui.PlayersOn, AutoSave.PlayersEnabled);
            if (!_prefsDirty)
            {
                // Not while somebody is dragging one: this runs on every refresh and would move
                // the handle back to what's saved.
                ui.WorldEvery.SetValueWithoutNotify(AutoSave.WorldMinutes);
                ui.PlayersEvery.SetValueWithoutNotify(AutoSave.PlayerSeconds);
            }
            // These texts are always rewritten. While dragging, the slider listener writes the
            // same format, so they agree.
            ui.WorldValue.text = $"{AutoSave.WorldMinutes} min";
            ui.PlayersValue.text = $"{AutoSave.PlayerSeconds} s";
            // For example, 150 seconds shows "Last save 2 min ago" (150 / 60 floored), 45 seconds
            // shows under a minute, and no value means saves aren't running.
            float? ago = AutoSave.SecondsSinceLastSave();
            ui.LastSave.text = !ago.HasValue ? "Saves run while you host a save"
                : ago.Value < 60 ? "Last save under a minute ago"
                : $"Last save {Mathf.FloorToInt(ago.Value / 60f)} min ago";

            // While a size is pending, the slider and its number are left as dragged. Otherwise
            // this refresh would snap them back before Update applies the size.
            if (_pendingSize < 0)
            {
                ui.Size.SetValueWithoutNotify(LobbySize.MaxPlayers);
                ui.SizeValue.text = LobbySize.MaxPlayers.ToString();
            }
            int members = HostLobby.MemberCount();
            // TryGet succeeding means a lobby is live, so the hint gives the lowest size allowed
            // with the current member count.
            ui.SizeHint.text = HostLobby.TryGet(out _)
                ? $"Applies now. Lowest is {LobbySize.LiveMin} with {members} in the lobby"
                : "Applies to the next lobby you host";
        }

        /// <summary>
        /// Rows are deactivated at once and destroyed when Destroy completes at the end of the
        /// frame. Until then, layout ignores them and Stripe skips them because they are inactive.
        /// The card's "Bg" stays.
        /// </summary>
        private static void Clear(Transform box)
        {
            for (int i = box.childCount - 1; i >= 0; i--)
            {
                GameObject c = box.GetChild(i).gameObject;
                if (c.name == "Bg") continue;
                c.SetActive(false);
                UnityEngine.Object.Destroy(c);
            }
        }

        /// <summary>
        /// A single muted line shown when a list has nothing in it.
        /// </summary>
        private static void Empty(Ui ui, Transform box, string s)
        {
            RectTransform row = Row(ui, box, RowH);
            Text(ui, row, s, LabelX, ui.RowW - LabelX, Muted, 13f);
        }

        // ---------------- shared widgets -------------------------------------

        private static readonly Color Muted = new Color(0.7f, 0.7f, 0.7f, 1f);
        private static readonly Color Danger = new Color(0.7f, 0.22f, 0.2f, 1f);

        // After a box's rows change: the box, the group holding it, then the whole list.
        private static void Relayout(Ui ui, RectTransform box)
        {
            try
            {
                // box.parent is the page holding the box, rebuilt between the box and the whole
                // list. Exceptions are swallowed.
                U.LayoutRebuilder.ForceRebuildLayoutImmediate(box);
                if (box.parent is RectTransform group) U.LayoutRebuilder.ForceRebuildLayoutImmediate(group);
                U.LayoutRebuilder.ForceRebuildLayoutImmediate(ui.Layout);
            }
            catch { }
        }

        // Every second visible row gets a faint background that doesn't catch clicks.
        private static void Stripe(Transform box)
        {
            // Only active rows other than "Bg" are counted, so the second, fourth and later rows
            // get a stripe. With rows A, B, C and D, B and D are striped. Rows that already have
            // an image are left alone.
            int stripe = 0;
            for (int i = 0; i < box.childCount; i++)
            {
                Transform c = box.GetChild(i);
                if (!c.gameObject.activeSelf || c.name == "Bg") continue;
                if (stripe++ % 2 == 1 && c.GetComponent<U.Image>() == null)
                {
                    var img = c.gameObject.AddComponent<U.Image>();
                    img.color = new Color(1f, 1f, 1f, 0.025f);
                    img.raycastTarget = false;
                }
            }
        }

        /// <summary>
        /// Thresholds: 30 seconds gives "Just now", 59.9 minutes gives "59 min ago", 47 hours gives
        /// "47 h ago" and 49 hours gives "2 days ago". The result is part of takenKey, so rows
        /// rebuild as the text changes.
        /// </summary>
        private static string TakenAgo(DateTime utc)
        {
            TimeSpan ago = DateTime.UtcNow - utc;
            if (ago.TotalMinutes < 1) return "Just now";
            if (ago.TotalMinutes < 60) return $"{Math.Floor(ago.TotalMinutes)} min ago";
            if (ago.TotalHours < 48) return $"{Math.Floor(ago.TotalHours)} h ago";
            return $"{Math.Floor(ago.TotalDays)} days ago";
        }

        /// <summary>
        /// The same thresholds as TakenAgo, with a "Left" prefix. It is used in goneKey, so
        /// departed rows rebuild when the text changes.
        /// </summary>
        private static string Ago(DateTime utc)
        {
            TimeSpan ago = DateTime.UtcNow - utc;
            if (ago.TotalMinutes < 1) return "Left just now";
            if (ago.TotalMinutes < 60) return $"Left {Math.Floor(ago.TotalMinutes)} min ago";
            if (ago.TotalHours < 48) return $"Left {Math.Floor(ago.TotalHours)} h ago";
            return $"Left {Math.Floor(ago.TotalDays)} days ago";
        }

        // One item a player was carrying: the game's icon over a round background, with the
        // quantity in the corner when there's more than one. Without an icon, the item's name.
        private static void ItemChip(Ui ui, Transform row, DepartedPlayers.Slot slot, float x)
        {
            // A 30 by 30 chip. Callers step x by 34, leaving a 4 px gap.
            var chip = new GameObject("Item");
            var rt = chip.AddComponent<RectTransform>();
            rt.SetParent(row, false);
            Place(rt, x, 30f, 30f);
            var bg = chip.AddComponent<U.Image>();
            var src = ui.ButtonT.GetComponent<U.Image>();
            if (src != null)
            {
                bg.sprite = src.sprite;
                bg.type = src.type;
                bg.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
            }
            bg.color = new Color(0f, 0f, 0f, 0.35f);
            bg.raycastTarget = false;

            // Without an icon, the Qty text below shows the item's name instead, centred at 8 pt.
            Sprite icon = DepartedPlayers.Icon(slot.Item);
            if (icon != null)
            {
                var iconGo = new GameObject("Icon");
                var iconRt = iconGo.AddComponent<RectTransform>();
                iconRt.SetParent(rt, false);
                iconRt.anchorMin = Vector2.zero;
                iconRt.anchorMax = Vector2.one;
                iconRt.offsetMin = new Vector2(3, 3);
                iconRt.offsetMax = new Vector2(-3, -3);
                var image = iconGo.AddComponent<U.Image>();
                image.sprite = icon;
                image.preserveAspect = true;
                image.raycastTarget = false;
            }
            var qty = UnityEngine.Object.Instantiate(ui.TextT, rt);
            qty.name = "Qty";
            var qrt = qty.GetComponent<RectTransform>();
            qrt.anchorMin = qrt.anchorMax = new Vector2(1, 0);
            qrt.pivot = new Vector2(1, 0f);
            qrt.anchoredPosition = new Vector2(-1, -1);
            qrt.sizeDelta = new Vector2(30f, 14f);
            var t = qty.GetComponent<TextMeshProUGUI>();
            // With an icon, the quantity shows only above 1. A single item has a blank corner.
            t.text = icon == null ? DepartedPlayers.SafeName(slot.Item, slot.Id)
                : slot.Quantity > 1 ? slot.Quantity.ToString() : "";
            t.fontSize = icon == null ? 8 : 11;
            t.richText = false;
            t.alignment = icon == null ? TextAlignmentOptions.Center : TextAlignmentOptions.BottomRight;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
        }

        // Each list is rebuilt only when its key changes, or when 'force' is set.
        private static void RefreshLists(Ui ui, bool force)
        {
            // Headings and counts update on every call. Each list builds a key from its data and
            // is rebuilt only when the key differs from the last one or force is set.
            ui.CrewsHeading.text = Heading("Saved crews", Crews.All.Count);
            // The key covers crew names, member ids and the crew armed for deletion, so arming one
            // rebuilds the list and turns its button into Confirm. For example, crew A with ids 1
            // and 2 and crew B with id 3, none armed, gives "A:1,2|B:3|".
            string crewKey = string.Join("|", Crews.All.Select(c => c.Name + ":" + string.Join(",", ListKey(c.Members)))) + "|" + ui.ConfirmDeleteCrew;
            if (force || crewKey != ui.LastCrewKey)
            {
                ui.LastCrewKey = crewKey;
                Clear(ui.CrewList);
                if (Crews.All.Count == 0)
                    Empty(ui, ui.CrewList, "No crews yet. Fill the whitelist, then save it here");
                foreach (Crews.Crew crew in Crews.All)
                {
                    RectTransform r = Row(ui, ui.CrewList, RowH);
                    Text(ui, r, crew.Name, LabelX, 180f, null, 14f, plain: true);
                    // With two members, avatars sit at 200 and 220, and the names begin at 200 +
                    // 40 + 12 = 252.
                    int shown = Math.Min(4, crew.Members.Count); // avatars stay clear of the name
                    for (int i = 0; i < shown; i++) MiniAvatar(r, crew.Members[i].SteamId, ControlX + i * 20f);
                    // The first two names are shown, and the rest are counted. Five members show
                    // the first two names followed by "+3", and a member without a name shows as
                    // their id.
                    string who = string.Join(", ", crew.Members.Take(2).Select(m =>
                        m.Name.Length > 0 ? m.Name : m.SteamId.ToString()));
                    if (crew.Members.Count > 2) who += $" +{crew.Members.Count - 2}";
                    // The width leaves 220 px at the right for the Load and Delete buttons.
                    float textX = ControlX + shown * 20f + LabelX;
                    Text(ui, r, who, textX, ui.RowW - textX - 220f, Muted, 13f, plain: true);
                    RightBtn(ui, r, "Load", 108f, 100f, () =>
                    {
                        SetStatus(ui, Crews.Load(crew.Name));
                        ui.ConfirmDeleteCrew = "";
                        RefreshStatic(ui);
                        _nextRefresh = 0f;
                    });
                    // Deleting takes two clicks: the first arms the crew and the second deletes
                    // it. Only one name is stored, so arming another crew disarms the first, and
                    // Load or Open clears it.
                    bool armed = ui.ConfirmDeleteCrew == crew.Name;
                    Button del = RightBtn(ui, r, armed ? "Confirm" : "Delete", 0f, 100f, () =>
                    {
                        if (ui.ConfirmDeleteCrew == crew.Name)
                        {
                            Crews.Delete(crew.Name);
                            ui.ConfirmDeleteCrew = "";
                            SetStatus(ui, $"Deleted {crew.Name}");
                        }
                        else
                        {
                            ui.ConfirmDeleteCrew = crew.Name;
                            SetStatus(ui, $"Click Confirm to delete {crew.Name}");
                        }
                        _nextRefresh = 0f;
                    });
                    if (armed)
                    {
                        ColorBlock c = del.colors;
                        c.normalColor = Danger;
                        c.selectedColor = Danger;
                        del.colors = c;
                    }
                }
                Stripe(ui.CrewList);
                Relayout(ui, ui.CrewList);
            }
            List<HostPlayers.Row> players = HostPlayers.List();
            ui.PlayersHeading.text = Heading("In the game", players.Count);
            // The key covers each player's ids, name and handshake details, the armed ban and
            // whether this side is the server. Ping isn't part of it, so changing pings never
            // rebuild rows.
            string playersKey = string.Join("|", players.ConvertAll(p =>
                    $"{p.ClientId}:{p.SteamId}:{p.Name}:{HelloKey(p.SteamId)}"))
                + "|" + ui.ConfirmBlacklist + InstanceFinder.IsServer;
            if (force || playersKey != ui.LastPlayersKey)
            {
                ui.LastPlayersKey = playersKey;
                Clear(ui.Players);
                // The dictionary is refilled with the new rows. Old entries would point at texts
                // being destroyed.
                ui.PingTexts.Clear();
                if (players.Count == 0)
                    Empty(ui, ui.Players, InstanceFinder.IsServer
                        ? "Nobody else is here yet"
                        : "Players appear here while you host");
                foreach (HostPlayers.Row p in players)
                {
                    // A SteamId of 0 means no Steam id, and no handshake is looked up.
                    ModHandshake.Hello hello =
                        p.SteamId != 0 && ModHandshake.TryGet(p.SteamId, out ModHandshake.Hello said)
                            ? said : null;
                    string missing = hello == null ? "" : ModsLine(hello);
                    // The row is 48 high when a second line lists missing or extra mods, and 36
                    // otherwise.
                    RectTransform r = Row(ui, ui.Players, missing.Length > 0 ? 48f : RowH);
                    Avatar(r, p.SteamId, Playing);
                    // The name leaves 324 px at the right for ping and buttons, plus 72 for a
                    // version label. With RowW 680 and a version, that is 680 - 52 - 324 - 72 =
                    // 232.
                    TextMeshProUGUI nameText = Text(ui, r, p.Name, NameX, ui.RowW - NameX - 324 - (hello != null ? 72 : 0), null, 14f, plain: true);
                    if (missing.Length > 0)
                    {
                        // With two lines, the name moves 8 px up and the mods line sits 10 px
                        // down.
                        nameText.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, 8);
                        Text(ui, r, missing, NameX, ui.RowW - NameX - 324, Muted, 11f, plain: true).GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, -10);
                    }
                    if (hello != null)
                    {
                        // A version older than ours, where CompareToMine returns below 0, shows
                        // red.
                        bool older = ModHandshake.CompareToMine(hello.Version) < 0;
                        Text(ui, r, "v" + hello.Version, ui.RowW - 308 - 72, 64, older ? Blocked : Muted, 12f, plain: true).alignment = TextAlignmentOptions.MidlineRight;
                    }
                    // The ping sits left of the buttons; its text is filled in below on every refresh.
                    TextMeshProUGUI ping = Text(ui, r, "", ui.RowW - 308, 72, Muted, 13f);
                    ping.alignment = TextAlignmentOptions.MidlineRight;
                    ui.PingTexts[p.ClientId] = ping;
                    // A kick passes no ban flag, no length and an empty reason.
                    RightBtn(ui, r, "Kick", 128f, 100f,
                        () => { SetStatus(ui, HostPlayers.Kick(p, false, null, "")); _nextRefresh = 0f; });
                    // 0 means nothing is armed. The non-zero test keeps a player without a Steam
                    // id from ever showing as armed.
                    bool armed = ui.ConfirmBlacklist != 0 && ui.ConfirmBlacklist == p.SteamId;
                    Button blk = RightBtn(ui, r, armed ? "Confirm" : "Ban", 0f, 120f, () =>
                    {
                        if (ui.ConfirmBlacklist == p.SteamId)
                        {
                            ui.ConfirmBlacklist = 0;
                            // The second click bans for the chosen length and consumes the typed
                            // reason.
                            SetStatus(ui, HostPlayers.Kick(p, true, _banLength, TakeReason(ui)));
                        }
                        else
                        {
                            ui.ConfirmBlacklist = p.SteamId;
                            // The first click previews the length and reason without clearing the
                            // reason box.
                            SetStatus(ui, $"Click Confirm to ban {p.Name} ({BanLength.Label(_banLength).ToLowerInvariant()}{ReasonNote(ui)})");
                        }
                        _nextRefresh = 0f;
                    });
                    if (armed)
                    {
                        ColorBlock c = blk.colors;
                        c.normalColor = Danger;
                        c.selectedColor = Danger;
                        blk.colors = c;
                    }
                    // A player without a Steam id can't be banned, only kicked.
                    blk.interactable = p.SteamId != 0;
                }
                Stripe(ui.Players);
                Relayout(ui, ui.Players);
            }
            // Saved players who left carrying items.
            List<DepartedPlayers.Info> gone = DepartedPlayers.List();
            ui.DepartedHeading.text = Heading("Left the game", gone.Count);
            // Cash is formatted with no decimals. The "Left …" text is part of the key, so rows
            // rebuild as it changes.
            string goneKey = string.Join("|", gone.Select(g =>
                $"{g.SteamId}:{g.Cash:0}:{string.Join(",", g.Items.Select(i => i.Id + i.Quantity))}:{Ago(g.SavedUtc)}")) + InstanceFinder.IsServer;
            if (force || goneKey != ui.LastDepartedKey)
            {
                ui.LastDepartedKey = goneKey;
                Clear(ui.Departed);
                if (gone.Count == 0)
                    Empty(ui, ui.Departed, InstanceFinder.IsServer
                        ? "Nobody has left with anything"
                        : "Players who leave with items appear here while you host");
                foreach (DepartedPlayers.Info g in gone)
                {
                    RectTransform r = Row(ui, ui.Departed, 48f);
                    Avatar(r, g.SteamId, null);
                    Text(ui, r, g.Name, NameX, 150f, null, 14f, plain: true).GetComponent<RectTransform>().anchoredPosition =
                        new Vector2(NameX, 8);
                    Text(ui, r, Ago(g.SavedUtc), NameX, 150f, Muted, 11f).GetComponent<RectTransform>().anchoredPosition =
                        new Vector2(NameX, -10);

                    // Chips start at x 210, 34 apart. Six items reach 210 + 6 × 34 = 414. A
                    // seventh or more adds "+N" and pushes the cash 40 px further right.
                    float x = 210f;
                    const int limit = 6; // anything more is a count, not more chips
                    for (int i = 0; i < Math.Min(limit, g.Items.Count); i++)
                    {
                        ItemChip(ui, r, g.Items[i], x);
                        x += 34f;
                    }
                    if (g.Items.Count > limit)
                    {
                        Text(ui, r, $"+{g.Items.Count - limit}", x + 2f, RowH, Muted, 12f);
                        x += 40f;
                    }
                    // Cash appears only from 0.01 up. N0 gives group separators and no decimals.
                    if (g.Cash >= 0.01f) Text(ui, r, $"${g.Cash:N0}", x + 4f, ui.RowW - x - 150f, Playing, 13f);
                    RightBtn(ui, r, "Take items", 0f, 130f,
                        () =>
                        {
                            // Take's returned text becomes the status, and the cleared refresh
                            // time rebuilds the lists on the next frame.
                            SetStatus(ui, DepartedPlayers.Take(g.SteamId));
                            DepartedPlayers.Invalidate();
                            _nextRefresh = 0f;
                        });
                }
                Stripe(ui.Departed);
                Relayout(ui, ui.Departed);
            }
            // The latest takes in this save.
            List<DepartedPlayers.Taken> taken = DepartedPlayers.History(8);
            ui.TakenHeading.text = Heading("Taken items", taken.Count);
            // The key covers each take's time, its age text and whether everything was returned,
            // so giving items back rebuilds the row.
            string takenKey = string.Join("|", taken.Select(t =>
                $"{t.Utc.Ticks}:{TakenAgo(t.Utc)}:{t.Record?.AllReturned}"));
            if (force || takenKey != ui.LastTakenKey)
            {
                ui.LastTakenKey = takenKey;
                Clear(ui.TakenList);
                if (taken.Count == 0) Empty(ui, ui.TakenList, "Nothing taken in this save");
                foreach (DepartedPlayers.Taken t in taken)
                {
                    RectTransform r = Row(ui, ui.TakenList, RowH);
                    MiniAvatar(r, t.SteamId, LabelX);
                    // A stored name that is empty or made only of digits is replaced by the name
                    // NameOf finds for the id.
                    string name = t.Name.Length > 0 && !t.Name.All(char.IsDigit)
                        ? t.Name : DepartedPlayers.NameOf(t.SteamId);
                    Text(ui, r, name, 40f, 150f, null, 14f, plain: true);
                    // 120 px are reserved when a Give back button exists. With RowW 680, the
                    // summary spans 198 to 448, the age 456 to 552 and the button 568 to 680.
                    float give = t.Record != null ? 120f : 0f;
                    Text(ui, r, t.Summary, 198f, ui.RowW - LabelX - 186f - 112f - give, Muted, 13f, plain: true);
                    Text(ui, r, TakenAgo(t.Utc), ui.RowW - 104f - give, 96f, Muted, 12f).alignment =
                        TextAlignmentOptions.MidlineRight;
                    if (t.Record == null) continue;
                    Button giveBack = RightBtn(ui, r, "Give back", 0f, 112f, () =>
                    {
                        // The immediate return value is shown first. The callback, whenever
                        // GiveBack runs it, shows its own message and forces a refresh.
                        SetStatus(ui, DepartedPlayers.GiveBack(t, msg =>
                        {
                            SetStatus(ui, msg);
                            DepartedPlayers.Invalidate();
                            _nextRefresh = 0f;
                        }));
                        _nextRefresh = 0f;
                    });
                    if (t.Record.AllReturned)
                    {
                        SetLabel(giveBack, "Returned");
                        giveBack.interactable = false;
                    }
                }
                Stripe(ui.TakenList);
                Relayout(ui, ui.TakenList);
            }

            // Pings change without a rebuild; only their text is updated.
            foreach (HostPlayers.Row p in players)
                if (ui.PingTexts.TryGetValue(p.ClientId, out TextMeshProUGUI t) && t != null)
                    t.text = p.Ping >= 0 ? $"{p.Ping} ms" : "";

            ui.WhiteHeading.text = Heading("Whitelist", Whitelist.Players.Count);
            // The key covers ids, the on/off state and each player's presence, so dots and name
            // colours change when a friend's state does.
            string whiteKey = string.Join("|", ListKey(Whitelist.Players)) + Whitelist.Enabled + "|"
                + string.Join(",", PresenceKey(Whitelist.Players));
            if (force || whiteKey != ui.LastWhiteKey)
            {
                ui.LastWhiteKey = whiteKey;
                Clear(ui.White);
                if (Whitelist.Players.Count == 0)
                    Empty(ui, ui.White, Whitelist.Enabled
                        ? "Nobody else can join until you add someone"
                        : "Nobody added");
                foreach (BanList.Entry e in Whitelist.Players)
                {
                    ulong id = e.SteamId;
                    // A player without a stored name shows as their id.
                    string name = e.Name.Length > 0 ? e.Name : id.ToString();
                    RectTransform r = Row(ui, ui.White, RowH);
                    Avatar(r, id, DotFor(id));
                    TextMeshProUGUI t = Text(ui, r, name, NameX, ui.RowW - NameX - 120, null, 14f, plain: true);
                    Friends.Presence p = Friends.StateOf(id);
                    // Names show green while playing and muted while offline. Other states keep
                    // the default colour.
                    if (p == Friends.Presence.Playing) t.color = Playing;
                    else if (p == Friends.Presence.Offline) t.color = Muted;
                    RightBtn(ui, r, "Remove", 0f, 100f,
                        () =>
                        {
                            // Each row's lambda captures its own id and name, so the click removes
                            // that player.
                            Whitelist.Remove(id);
                            SetStatus(ui, $"Removed {name} from the whitelist");
                            _nextRefresh = 0f;
                        });
                }
                Stripe(ui.White);
                Relayout(ui, ui.White);
            }

            ui.BlackHeading.text = Heading("Banned", BanList.Bans.Count);
            // Remaining time is in the key, so this list rebuilds as the remaining-time text
            // changes.
            string blackKey = string.Join("|", BanKey(BanList.Bans));
            if (force || blackKey != ui.LastBlackKey)
            {
                ui.LastBlackKey = blackKey;
                Clear(ui.Black);
                if (BanList.Bans.Count == 0) Empty(ui, ui.Black, "Nobody banned");
                foreach (BanList.Entry e in BanList.Bans)
                {
                    ulong id = e.SteamId;
                    string name = e.Name.Length > 0 ? e.Name : DepartedPlayers.NameOf(id);
                    RectTransform r = Row(ui, ui.Black, RowH);
                    Avatar(r, id, Blocked);
                    bool hasReason = e.Reason.Length > 0;
                    // With a reason, the name gets 170 px and the reason spans 228 to 418. Without
                    // one, the name gets 312. The remaining time sits at 424 either way.
                    Text(ui, r, name, NameX, hasReason ? 170f : 312f, null, 14f, plain: true);
                    if (hasReason) Text(ui, r, e.Reason, 228f, 190f, Muted, 12f, plain: true);
                    // Permanent bans show their time in red, and other bans in muted grey.
                    Text(ui, r, BanList.Remaining(e), 424f, 150f, e.Permanent ? Blocked : Muted, 13f);
                    RightBtn(ui, r, "Unban", 0f, 100f,
                        () =>
                        {
                            BanList.Unban(id);
                            SetStatus(ui, $"Unbanned {name}");
                            _nextRefresh = 0f;
                        });
                }
                Stripe(ui.Black);
                Relayout(ui, ui.Black);
            }
        }

        /// <summary>
        /// Yields each player's presence as a number, for the whitelist key.
        /// </summary>
        private static IEnumerable<string> PresenceKey(IReadOnlyList<BanList.Entry> list)
        {
            foreach (BanList.Entry e in list) yield return ((int)Friends.StateOf(e.SteamId)).ToString();
        }

        // The remaining time is part of the key, so the countdown stays current while the window
        // is open.
        private static IEnumerable<string> BanKey(IReadOnlyList<BanList.Entry> list)
        {
            foreach (BanList.Entry e in list) yield return $"{e.SteamId}:{BanList.Remaining(e)}:{e.Reason}";
        }

        /// <summary>
        /// Empty when the id is 0 or no handshake is known. Otherwise it joins the version with the
        /// missing and extra lists.
        /// </summary>
        private static string HelloKey(ulong id)
            => id == 0 || !ModHandshake.TryGet(id, out ModHandshake.Hello h) ? ""
                : $"{h.Version}/{string.Join(",", h.Missing)}/{string.Join(",", h.Extra)}";

        /// <summary>
        /// For example, missing A and B gives "missing: A, B", while missing A and extra C gives
        /// "missing: A; extra: C". With neither, the result is empty, and the player's row stays
        /// one line.
        /// </summary>
        private static string ModsLine(ModHandshake.Hello h)
        {
            var parts = new List<string>();
            if (h.Missing.Count > 0) parts.Add("missing: " + string.Join(", ", h.Missing));
            if (h.Extra.Count > 0) parts.Add("extra: " + string.Join(", ", h.Extra));
            return string.Join("; ", parts);
        }

        // The reason box is read once, by whichever ban used it; leaving it typed would ban
        // the next player for the same thing.
        private static string TakeReason(Ui ui)
        {
            // Called only when a ban is made. The box is emptied so the next ban starts without a
            // reason.
            string r = BanList.CleanReason(ui.BanReason?.text);
            if (ui.BanReason != null) ui.BanReason.text = "";
            return r;
        }

        /// <summary>
        /// Reads the box without clearing it, for previews. The result is ": reason", or empty when
        /// nothing usable is typed.
        /// </summary>
        private static string ReasonNote(Ui ui)
        {
            string r = BanList.CleanReason(ui.BanReason?.text);
            return r.Length > 0 ? ": " + r : "";
        }

        /// <summary>
        /// Only ids go into the key, so a renamed entry alone doesn't rebuild its list.
        /// </summary>
        private static IEnumerable<string> ListKey(IReadOnlyList<BanList.Entry> list)
        {
            foreach (BanList.Entry e in list) yield return e.SteamId.ToString();
        }

        // ---------------- picker ---------------------------------------------

        private static void OpenPicker(Ui ui, bool whitelist)
        {
            // The mode must be set before FillPicker reads it. Filtering with "" shows every row
            // and fills the count. The window is activated before Open, and the search box is
            // focused inside a try.
            ui.PickForWhitelist = whitelist;
            ui.PickerTitle.text = whitelist ? "Add to whitelist" : "Ban friends";
            FillPicker(ui);
            FilterPicker(ui, "");
            ActivateOnce(ui.Picker);
            ui.Picker.Open();
            try { ui.Search?.ActivateInputField(); } catch { }
        }

        // One row per Steam friend, with a search box and a count above the list.
        private static void FillPicker(Ui ui)
        {
            // The picker is rebuilt from the friend list on every open, so whitelist and ban
            // states are current.
            FindSprites();
            RectTransform list = ui.PickerLayout;
            Clear(list);

            List<Friends.Friend> friends = Friends.List();
            int onlineCount = friends.FindAll(f => f.Online).Count;

            // In ban mode, the status line previews the chosen length and any typed reason.
            if (ui.PickerStatus != null)
                ui.PickerStatus.text = ui.PickForWhitelist
                    ? "Who can join this session"
                    : "Ban length: " + BanLength.Label(_banLength).ToLowerInvariant()
                      + (ReasonNote(ui).Length > 0 ? ". Reason" + ReasonNote(ui) : "");
            // Emptied along with the rows Clear just removed, and refilled below.
            ui.PickerRows.Clear();
            ui.FriendCount = friends.Count;
            ui.OnlineCount = onlineCount;

            // The search box and the count line sit above the list, so filtering doesn't move them.
            RectTransform find = Row(ui, list, 40f);
            find.name = "Search";
            ui.Search = SearchBox(ui, find);
            RectTransform countRow = Row(ui, list, 24f);
            ui.PickerCount = Text(ui, countRow, "", LabelX, ui.RowW - LabelX, Muted, 12f);
            RectTransform noneRow = Row(ui, list, AvatarS);
            ui.NoMatch = Text(ui, noneRow, "", LabelX, ui.RowW - LabelX, Muted, 13f);
            noneRow.gameObject.SetActive(false);

            foreach (Friends.Friend fr in friends)
            {
                RectTransform r = Row(ui, list, RowH);
                // The name is kept for filtering. A null name becomes "".
                ui.PickerRows.Add((r.gameObject, fr.Name ?? ""));
                bool already = Whitelist.Contains(fr.SteamId);
                bool banned = BanList.IsBanned(fr.SteamId);
                // Dot colours take priority in this order: banned, in this game, online, then
                // none.
                Avatar(r, fr.SteamId, banned ? Blocked : (fr.InThisGame ? Playing : (fr.Online ? OnlineDot : (Color?)null)));
                var nm = Text(ui, r, fr.Name, NameX, 300, null, 14f, plain: true);
                if (fr.InThisGame) nm.color = Playing;
                else if (!fr.Online && !banned) nm.color = Muted;
                if (fr.InThisGame) Text(ui, r, "Playing Schedule I", 360, 180, Playing, 12f);
                // b is declared before it is assigned so the lambda can refer to its own button.
                // The lambda runs only on a click, after b is set.
                Button b = null;
                b = RightBtn(ui, r, ui.PickForWhitelist ? "Add" : "Ban", 0f, 100f,
                    () =>
                    {
                        // AddBlack's result, or Whitelist.Add's, decides whether the button turns
                        // to Added or Banned.
                        bool ok = ui.PickForWhitelist
                            ? Whitelist.Add(fr.SteamId, fr.Name) : AddBlack(ui, fr);
                        if (ok) Done(b, ui.PickForWhitelist ? "Added" : "Banned");
                        _nextRefresh = 0f;
                    });
                // In whitelist mode a banned friend can't be added: the button reads Banned and is
                // disabled without Done's accent colour. A friend already listed shows as Added.
                if (ui.PickForWhitelist)
                {
                    if (banned)
                    {
                        SetLabel(b, "Banned");
                        b.interactable = false;
                    }
                    else if (already) Done(b, "Added");
                }
                else if (banned) Done(b, "Banned");
            }
        }

        private static void FilterPicker(Ui ui, string q)
        {
            // Names are matched case-insensitively against the trimmed query anywhere in the name.
            // For example, "al" matches any name containing "Al" or "al".
            q = (q ?? "").Trim();
            int shown = 0;
            foreach ((GameObject go, string name) in ui.PickerRows)
            {
                bool match = q.Length == 0 || name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                // A row is switched only when its state changes.
                if (go != null && go.activeSelf != match) go.SetActive(match);
                if (match) shown++;
            }
            // The count line reads "3 of 10 friends online" with no query and "2 of 10 friends
            // match" while matches exist. With no matches it is blank, and the no-match row shows
            // instead. With no friends at all it says so.
            if (ui.PickerCount != null)
                ui.PickerCount.text = ui.FriendCount == 0
                    ? "No Steam friends found"
                    : q.Length == 0 ? $"{ui.OnlineCount} of {ui.FriendCount} friends online"
                    : shown == 0 ? ""
                    : $"{shown} of {ui.FriendCount} friends match";
            if (ui.NoMatch != null)
            {
                ui.NoMatch.text = "No friends called \"" + q + "\"";
                ui.NoMatch.transform.parent.gameObject.SetActive(q.Length > 0 && shown == 0);
            }
        }

        // A copy of the game's slider row: label, bar and knob, with the value beside the bar.
        private static Slider SliderRow(Ui ui, Transform parent, string label, int min, int max, int value,
            out TextMeshProUGUI valueText, Action<int> onChange)
        {
            // The value label here is 72 wide, wider than the lobby-size row's 48.
            GameObject go = UnityEngine.Object.Instantiate(ui.SliderT, parent);
            go.name = "Slider " + label;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(ui.RowW, RowH);
            var name = go.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            name.text = label;
            Place(name.GetComponent<RectTransform>(), LabelX, 180f, RowH - 6);
            Slider slider = go.GetComponentInChildren<Slider>(true);
            Place(slider.GetComponent<RectTransform>(), ControlX, 376f, 20);
            var shown = slider.transform.Find("Value").GetComponent<TextMeshProUGUI>();
            var vr = shown.GetComponent<RectTransform>();
            vr.anchorMin = vr.anchorMax = new Vector2(1, 0.5f);
            vr.pivot = new Vector2(0, 0.5f);
            vr.anchoredPosition = new Vector2(16, 0);
            vr.sizeDelta = new Vector2(72, RowH - 6);
            shown.alignment = TextAlignmentOptions.MidlineLeft;
            slider.onValueChanged = new Slider.SliderEvent();
            slider.wholeNumbers = true;
            slider.minValue = min;
            slider.maxValue = max;
            slider.SetValueWithoutNotify(value);
            slider.onValueChanged.AddListener((UnityEngine.Events.UnityAction<float>)((float v) =>
            {
                // wholeNumbers already keeps v whole, and the rounding only turns it into an int.
                // Exceptions from onChange are swallowed.
                try { onChange(Mathf.RoundToInt(v)); } catch { }
            }));
            valueText = shown;
            return slider;
        }

        /// <summary>
        /// Every change to the text refilters the picker. The search takes up to 32 characters.
        /// </summary>
        private static TMP_InputField SearchBox(Ui ui, Transform row)
        {
            TMP_InputField f = InputBox(ui, row, LabelX, ui.RowW - LabelX, "Search friends", 32);
            f.onValueChanged.AddListener((UnityEngine.Events.UnityAction<string>)((string q) => FilterPicker(ui, q)));
            return f;
        }

        // A TMP_InputField built by hand: a dark box, a clipped text area, a placeholder and the text.
        private static TMP_InputField InputBox(Ui ui, Transform row, float x, float w, string hint, int limit)
        {
            // A 32-high box drawn with the button template's sprite in a dark colour. The text
            // area is inset 12 px at the sides and 4 px at top and bottom, and RectMask2D clips to
            // it.
            var box = new GameObject("InputBox");
            var br = box.AddComponent<RectTransform>();
            br.SetParent(row, false);
            Place(br, x, w, 32);
            var img = box.AddComponent<U.Image>();
            var src = ui.ButtonT.GetComponent<U.Image>();
            if (src != null)
            {
                img.sprite = src.sprite;
                img.type = src.type;
                img.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
            }
            img.color = new Color(0.07f, 0.07f, 0.07f, 0.85f);

            var area = new GameObject("Text Area");
            RectTransform art = area.AddComponent<RectTransform>();
            art.SetParent(br, false);
            art.anchorMin = Vector2.zero;
            art.anchorMax = Vector2.one;
            art.offsetMin = new Vector2(LabelX, 4);
            art.offsetMax = new Vector2(-12, -4);
            area.AddComponent<U.RectMask2D>();

            TextMeshProUGUI placeholder = MakeText(ui, "Placeholder", hint, Muted, art);
            TextMeshProUGUI text = MakeText(ui, "Text", "", Color.white, art);

            // The field is added last, once its viewport, text and placeholder exist to be wired
            // in.
            var field = box.AddComponent<TMP_InputField>();
            field.textViewport = art;
            field.textComponent = text;
            field.placeholder = placeholder;
            field.fontAsset = text.font;
            field.pointSize = 14f;
            field.caretColor = Color.white;
            field.customCaretColor = true;
            field.selectionColor = new Color(Accent.r, Accent.g, Accent.b, 0.45f);
            field.characterLimit = limit;
            field.richText = false;
            return field;
        }

        private static TextMeshProUGUI MakeText(Ui ui, string name, string text, Color col, RectTransform area)
        {
            // Stretched to fill the text area. Both the placeholder and the typed text use it.
            var go = UnityEngine.Object.Instantiate(ui.TextT, area);
            go.name = name;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            var t = go.GetComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = 14f;
            t.color = col;
            t.richText = false;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        // ---------------- actions --------------------------------------------

        private static bool AddBlack(Ui ui, Friends.Friend f)
        {
            // The reason is consumed whether or not the ban takes. The result is read back from
            // IsBanned, so a friend who was already banned also counts as done.
            BanList.Ban(f.SteamId, f.Name, _banLength, TakeReason(ui));
            return BanList.IsBanned(f.SteamId);
        }

        // Opens on Players in game and on Lobby in the main menu, with no confirmation armed.
        private static void Open(Ui ui)
        {
            // Clearing both confirmations means a stale Confirm from an earlier visit never shows.
            // A forced list refresh rebuilds every list even when its key hasn't changed.
            ui.ConfirmBlacklist = 0;
            ui.ConfirmDeleteCrew = "";
            ShowTab(ui, ui.InGame ? 0 : 2);
            RefreshStatic(ui);
            RefreshLists(ui, true);
            SetStatus(ui, ui.InGame || HostLobby.TryGet(out _)
                ? "" : "These apply when you host a save");
            ActivateOnce(ui.Screen);
            ActivateOnce(ui.Picker);
            ui.Screen.Open();
        }

        // ---------------- polling --------------------------------------------

        public static void Update()
        {
            // Avatars.Update runs every frame, before anything here can return early.
            Avatars.Update();
            // The hotkey opens the pause menu's copy, only while hosting and while neither window is open.
            try
            {
                Keyboard kb = Keyboard.current;
                // The key opens the pause copy only when it was pressed this frame, that copy
                // exists, this side is the server and no window is open. The game is paused first
                // if needed.
                if (kb != null && kb[_key].wasPressedThisFrame && _pause != null
                    && InstanceFinder.IsServer && Visible() == null)
                {
                    PauseMenu pm = PauseMenu.Instance;
                    if (pm != null && !pm.IsPaused) pm.Pause();
                    Open(_pause);
                }
            }
            catch { }
            // The pause menu button only while hosting; the main menu one unless you're in someone else's lobby.
            if (_pause != null) ShowMenuButton(_pause, SafeIsServer());
            if (_menu != null) ShowMenuButton(_menu, !InOthersLobby());

            Ui ui = Visible();
            // Runs every frame, so the grid comes back on the first frame after the window closes.
            HideBigLobbyGrid(ui != null);

            // A new lobby size applies once the slider is let go and has rested.
            bool held = false;
            // The mouse only counts as held while a window is visible. With none open, held is
            // false.
            try { held = ui != null && Mouse.current != null && Mouse.current.leftButton.isPressed; }
            catch { }
            // A size is applied at once when no window is open. Otherwise it waits until the mouse
            // is up and the 0.6 s have passed. For example, with the last change at 10.0 and
            // release at 10.2, it applies on the first frame at or after 10.6. The status goes to
            // both copies.
            if (_pendingSize >= 0 && (ui == null || (!held && Time.unscaledTime >= _applySizeAt)))
            {
                string status = LobbySize.SetLive(_pendingSize);
                _pendingSize = -1;
                foreach (Ui u in new[] { _pause, _menu })
                    if (u != null)
                    {
                        try { SetStatus(u, status); RefreshStatic(u); }
                        catch { }
                    }
            }
            // Save the preferences once the mouse is let go: one save per drag, not one per change.
            if (_prefsDirty && !held) { _prefsDirty = false; MelonPreferences.Save(); }

            if (ui == null) return;
            if (_pendingSize >= 0) ui.SizeValue.text = _pendingSize.ToString(); // kept as you drag

            // Refreshes at most once a second, and only while the main window is open. With just
            // the picker open, the lists wait.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 1f;
                if (ui.Screen.IsOpen)
                {
                    RefreshStatic(ui);
                    RefreshLists(ui, false);
                    RefreshTabLabels(ui);
                }
            }
        }

        /// <summary>
        /// The pause copy is checked first. A window counts as visible when either it or its picker
        /// is open.
        /// </summary>
        private static Ui Visible()
        {
            foreach (Ui u in new[] { _pause, _menu })
            {
                if (u == null) continue;
                try { if (u.Screen != null && (u.Screen.IsOpen || u.Picker.IsOpen)) return u; }
                catch { }
            }
            return null;
        }

        // The lobby grid this hid while the window is open; closing the window shows it again.
        private static GameObject _hiddenGrid;

        // A big lobby's grid of player slots would show over the window, so it's hidden while the
        // window is open.
        private static void HideBigLobbyGrid(bool screenOpen)
        {
            // Restores the grid it hid, unless the grid has been destroyed. It hides a grid only
            // while the window is open, the grid is active and more than 41 of its slots are
            // active.
            try
            {
                if (!screenOpen)
                {
                    if (_hiddenGrid != null)
                    {
                        if (!_hiddenGrid.WasCollected) _hiddenGrid.SetActive(true);
                        _hiddenGrid = null;
                    }
                    return;
                }
                if (_hiddenGrid != null) return; // already hidden
                GridLayoutGroup grid = LobbySize.Grid;
                if (grid == null || grid.WasCollected || !grid.gameObject.activeInHierarchy) return;
                int alive = 0;
                Transform t = grid.transform;
                for (int i = 0; i < t.childCount; i++)
                    if (t.GetChild(i).gameObject.activeSelf) alive++;
                if (alive <= 41) return;
                _hiddenGrid = grid.gameObject;
                _hiddenGrid.SetActive(false);
            }
            catch { }
        }

        /// <summary>
        /// True when in a lobby that TryGet doesn't report as the host's own. Any exception gives
        /// false, which keeps the main menu button shown.
        /// </summary>
        private static bool InOthersLobby()
        {
            try
            {
                Il2CppScheduleOne.Networking.SteamLobbyService svc = HostLobby.Service();
                return svc != null && svc.IsInLobby && !HostLobby.TryGet(out _);
            }
            catch { return false; }
        }

        /// <summary>
        /// Any exception counts as not being the server.
        /// </summary>
        private static bool SafeIsServer()
        {
            try { return InstanceFinder.IsServer; } catch { return false; }
        }

        // Everything one copy of the window holds: the main menu and the pause menu each have one.
        private sealed class Ui
        {
            public bool InGame;
            /// <summary>
            /// Set by each CloneScreen call, so the picker's measurement is the one kept. Every
            /// Row, Box and RightBtn uses it.
            /// </summary>
            public float RowW;
            public GameObject MenuButton;
            public RectTransform Panel;
            /// <summary>
            /// The panel's height and y position without the button, plus one button's step, all
            /// set by AddMenuButton.
            /// </summary>
            public float PanelH0;
            public float PanelY0;
            public float ButtonStep;
            public TextMeshProUGUI PickerStatus;
            public TextMeshProUGUI PrivacyHint;
            public bool PickForWhitelist;
            /// <summary>
            /// Steam id of the player whose Ban button is armed. 0 means none.
            /// </summary>
            public ulong ConfirmBlacklist;
            /// <summary>
            /// The index of the page shown. RelayoutNextFrame compares against it.
            /// </summary>
            public int Tab;
            public TMP_InputField CrewName;
            public TMP_InputField BanReason;
            public TextMeshProUGUI DiscordHint;
            public TMP_InputField Search;
            public TextMeshProUGUI PickerCount;
            public TextMeshProUGUI NoMatch;
            /// <summary>
            /// Cached by FillPicker for FilterPicker's count line.
            /// </summary>
            public int FriendCount;
            public int OnlineCount;
            public MenuScreen Screen = null;
            public MenuScreen Picker = null;
            public RectTransform Layout = null;
            public RectTransform PickerLayout = null;
            public TextMeshProUGUI PickerTitle = null;
            public GameObject LabelT = null;
            public GameObject TextT = null;
            public GameObject ButtonT = null;
            public GameObject SliderT = null;
            /// <summary>
            /// Starts true. AddMenuButton sets it false just before showing the button, so the
            /// panel is grown once.
            /// </summary>
            public bool ButtonShown = true;
            public readonly List<(Button, LobbyPrivacy.Mode)> PrivacyButtons = new List<(Button, LobbyPrivacy.Mode)>();
            public Button WlOff = null;
            public Button WlOn = null;
            public Slider Size = null;
            public TextMeshProUGUI SizeValue = null;
            public TextMeshProUGUI SizeHint = null;
            public TextMeshProUGUI Status = null;
            public TextMeshProUGUI PlayersHeading = null;
            public TextMeshProUGUI WhiteHeading = null;
            public TextMeshProUGUI BlackHeading = null;
            public RectTransform Players = null;
            public RectTransform White = null;
            public RectTransform Black = null;
            /// <summary>
            /// Empty at first. Open forces a rebuild anyway, so the first visit never relies on
            /// them.
            /// </summary>
            public string LastPlayersKey = "";
            public string LastWhiteKey = "";
            public string LastBlackKey = "";
            public readonly List<(Button, TimeSpan?)> BanLenButtons = new List<(Button, TimeSpan?)>();
            public TextMeshProUGUI CrewsHeading = null;
            public TextMeshProUGUI DepartedHeading = null;
            public RectTransform Departed = null;
            public string LastDepartedKey = "";
            public string LastTakenKey = "";
            public TextMeshProUGUI TakenHeading = null;
            public RectTransform TakenList = null;
            public readonly List<Toggle> Tabs = new List<Toggle>();
            public readonly List<TextMeshProUGUI> TabLabels = new List<TextMeshProUGUI>();
            public readonly List<GameObject> Pages = new List<GameObject>();
            public RectTransform CrewList = null;
            public string LastCrewKey = "";
            /// <summary>
            /// Name of the crew armed for deletion. Empty means none.
            /// </summary>
            public string ConfirmDeleteCrew = "";
            public Button WorldOff = null;
            public Button WorldOn = null;
            public Button PlayersOff = null;
            public Button PlayersOn = null;
            /// <summary>
            /// The first entry is the Rich presence row, whose getter RefreshStatic compares
            /// against.
            /// </summary>
            public readonly List<(Button Off, Button On, Func<bool> Get)> DiscordToggles = new List<(Button Off, Button On, Func<bool> Get)>();
            public Slider WorldEvery = null;
            public Slider PlayersEvery = null;
            public TextMeshProUGUI WorldValue = null;
            public TextMeshProUGUI PlayersValue = null;
            public TextMeshProUGUI LastSave = null;
            /// <summary>
            /// Keyed by ClientId and refilled whenever the player list is rebuilt.
            /// </summary>
            public readonly Dictionary<int, TextMeshProUGUI> PingTexts = new Dictionary<int, TextMeshProUGUI>();
            /// <summary>
            /// Each picker row with the name FilterPicker matches against.
            /// </summary>
            public readonly List<(GameObject, string)> PickerRows = new List<(GameObject, string)>();
        }
    }
}
