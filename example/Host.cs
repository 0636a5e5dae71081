using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2CppSteamworks;
using Il2CppTMPro;
using StandIns;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Example
{
    /// <summary>The host program's part: MelonLoader loads the mod, the game starts on its main menu,
    /// frames run at 30 a second, and each command is an event the real host would produce.</summary>
    public sealed class Host
    {
        /// <summary>
        /// One frame lasts 1/30 s, about 33.3 ms. Step advances the engine by exactly this much,
        /// and Wait counts time in these frames.
        /// </summary>
        public const float FrameSeconds = 1f / 30f;

        /// <summary>Frames in real time (the example), or as fast as they run (the tests).</summary>
        private readonly bool _realTime;

        private Host(bool realTime) => _realTime = realTime;

        /// <summary>
        /// The mod is loaded before the game boots. The extra frame at the end lets the first
        /// frame's work finish before the caller's first command.
        /// </summary>
        public static Host Start(bool realTime)
        {
            Loader.Load(Assembly.Load(new AssemblyName("BiggerLobbies")));
            Game.Boot();
            var host = new Host(realTime);
            host.Step();
            return host;
        }

        public void Step()
        {
            var watch = Stopwatch.StartNew();
            Engine.Step(FrameSeconds);
            // This is the time left of the 33 ms budget. For example, 33.33 minus a 10 ms frame is
            // 23.33, which the cast makes 23, so the thread sleeps 23 ms. A frame that overran
            // gives zero or less, so there is no sleep and the lost time is never made up.
            int rest = (int)(FrameSeconds * 1000 - watch.ElapsedMilliseconds);
            if (_realTime && rest > 0) System.Threading.Thread.Sleep(rest);
        }

        public void Wait(float seconds)
        {
            // The frame count is rounded: wait 2.5 gives 75 frames, while a wait under half a
            // frame, or a negative one, runs none.
            for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--) Step();
        }

        /// <summary>Carries out one command line, then runs a frame. False after quit.</summary>
        public bool Run(string line)
        {
            // A null line counts as empty. Blank lines and lines starting with # return before the
            // closing Step, so they cost no frame.
            var words = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            string rest = string.Join(" ", words.Skip(1));
            // Takes word i as a Steam id. A missing word or a non-number throws, and nothing in
            // Run catches it, so the exception reaches the caller.
            ulong Id(int i) => ulong.Parse(words[i], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                // This returns before the closing Step because Wait has already run its own
                // frames.
                case "wait": Wait(float.Parse(words[1], CultureInfo.InvariantCulture)); return true;
                case "host": Game.Host(); break;
                case "menu": Game.Menu(); break;
                case "key": StandIns.Input.Press(Enum.Parse<Key>(words[1], true)); break;
                case "click": Click(words.Skip(1).ToArray()); break;
                case "slide": Slide(words.Skip(1).ToArray()); break;
                case "type": Type(rest); break;
                case "show": Show(); break;
                case "friend":
                    // The state word is optional and defaults to online. Only "offline" gives the
                    // offline persona; "playing" is online and also passes true. For example,
                    // "friend 7 Ann playing" gives online and true.
                    var state = words.Length > 3 ? words[3] : "online";
                    Steam.AddFriend(Id(1), words[2], state == "offline" ? EPersonaState.k_EPersonaStateOffline : EPersonaState.k_EPersonaStateOnline, state == "playing");
                    break;
                // The ping is optional and is 40 when the fourth word is left out.
                case "join": Game.Join(Id(1), words[2], words.Length > 3 ? int.Parse(words[3], CultureInfo.InvariantCulture) : 40); break;
                // "auth 5 as 9" has player 5 claim id 9, while "auth 5" has player 5 claim its own
                // id.
                case "auth": Game.Auth(Id(1), words.Length > 3 && words[2] == "as" ? Id(3) : Id(1)); break;
                case "give": Game.Give(Id(1), words[2], int.Parse(words[3], CultureInfo.InvariantCulture)); break;
                case "leave": Game.Leave(Id(1)); break;
                // The message words are joined again with single spaces, so runs of spaces inside
                // the text collapse.
                case "chat": Game.Chat(Id(1), string.Join(" ", words.Skip(2))); break;
                case "enter": Game.Enter(Id(1)); break;
                case "offline": Game.Offline(); break;
                case "minutes": Game.Minutes(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "sleep": Game.Sleep(); break;
                case "water": Game.Water(); break;
                // Quit returns false without a frame, and that false is what ends the caller's
                // loop.
                case "quit": Loader.Quit(); return false;
                default: Console.WriteLine($"[example] unknown command '{words[0]}'"); break;
            }
            // One frame follows every command, so its effects have run before the next command or
            // Show reads the screen.
            Step();
            return true;
        }

        // ------------------------------------------------------------ the screen

        private static bool Active(Component c) => c != null && c.gameObject.activeInHierarchy;

        /// <summary>
        /// Uses the first TMP_Text anywhere below the component, inactive ones included, or "" when
        /// there is none.
        /// </summary>
        private static string LabelOf(Component c) => c.GetComponentInChildren<TMP_Text>(true)?.text ?? "";

        /// <summary>click &lt;label&gt; [n]: the nth active button or tab with that label.</summary>
        private static void Click(string[] args)
        {
            // A trailing integer is taken as the index. So "click Join 2" presses the second Join
            // button, and a label that itself ends in a number needs an explicit index, as in
            // "click Slot 2 1".
            int n = 1;
            if (args.Length > 1 && int.TryParse(args[^1], out int k)) { n = k; args = args[..^1]; }
            string label = string.Join(" ", args);
            // Labels are compared exactly, case included, after rich-text tags are stripped. Hits
            // come in Widgets order, top of the hierarchy first.
            var hits = Widgets().Where(c => (c is Button || c is Toggle) && Plain(LabelOf(c)) == label).ToList();
            if (hits.Count < n) { Console.WriteLine($"[example] no button '{label}' ({hits.Count} shown)"); return; }
            var hit = hits[n - 1];
            // A greyed-out match is reported and not pressed, even though its listeners would
            // still run if invoked.
            if (!((Selectable)hit).interactable) { Console.WriteLine($"[example] '{label}' is greyed out"); return; }
            // Buttons fire their listeners directly. Toggles are only ever switched on, so
            // clicking a tab that is already chosen leaves it chosen.
            if (hit is Button b) b.onClick.Invoke();
            else ((Toggle)hit).isOn = true;
        }

        /// <summary>slide &lt;label&gt; &lt;value&gt; [n]: drags the slider in the row with that label and lets go.</summary>
        private void Slide(string[] args)
        {
            int n = 1;
            // The last word is an index only if there are more than two words and the one before
            // it also parses as a number. "slide Sensitivity 2 1" gives value 2 and index 1.
            // "slide Max players 8" gives value 8 with label "Max players", because "players" is
            // not a number.
            if (args.Length > 2 && int.TryParse(args[^1], out int k) && float.TryParse(args[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            { n = k; args = args[..^1]; }
            float value = float.Parse(args[^1], CultureInfo.InvariantCulture);
            string label = string.Join(" ", args[..^1]);
            // The label is looked for among the slider's siblings under its row, not on the slider
            // itself. In the settings screen, the "Sensitivity" text sits beside the Slider under
            // the same row.
            var hits = Widgets().OfType<Slider>().Where(s => s.transform.parent != null &&
                Enumerable.Range(0, s.transform.parent.childCount).Select(i => s.transform.parent.GetChild(i).GetComponent<TMP_Text>())
                    .Any(t => t != null && Plain(t.text) == label)).ToList();
            if (hits.Count < n) { Console.WriteLine($"[example] no slider '{label}'"); return; }
            // The value changes while the mouse is held, one frame runs, and then the mouse is let
            // go, as in a drag. Together with Run's own Step, a slide costs two frames.
            StandIns.Input.HoldMouse(true);
            hits[n - 1].value = value;
            Step();
            StandIns.Input.HoldMouse(false);
        }

        /// <summary>type &lt;placeholder&gt; &lt;text&gt;: into the active input box showing that placeholder.</summary>
        private static void Type(string rest)
        {
            // The box chosen is one whose placeholder is the whole of rest or is followed in rest
            // by a space, and the longest such placeholder wins. With placeholders "Name" and
            // "Name tag", "Name tag Bob" matches both, and "Name tag" wins with the text "Bob".
            var box = Widgets().OfType<TMP_InputField>()
                .Select(f => (f, hint: (f.placeholder as TMP_Text)?.text ?? ""))
                .Where(x => x.hint.Length > 0 && (rest == x.hint || rest.StartsWith(x.hint + " ")))
                .OrderByDescending(x => x.hint.Length).FirstOrDefault();
            // With no match, FirstOrDefault gives the default tuple, whose field is null.
            if (box.f == null) { Console.WriteLine("[example] no input box for that"); return; }
            // The text after the placeholder and its space is appended to what the box already
            // holds, one assignment per character. When rest equals the placeholder, Substring
            // starts at the end, so nothing is typed.
            foreach (char c in rest.Substring(Math.Min(rest.Length, box.hint.Length + 1))) box.f.text += c;
        }

        /// <summary>Every active widget on the open screens, top to bottom.</summary>
        private static IEnumerable<Component> Widgets() =>
            Screens().SelectMany(s => s.GetComponentsInChildren<Selectable>(false)).Where(Active);

        /// <summary>The open menus: the main menu's screens and lobby panel, or the pause menu's.</summary>
        private static IEnumerable<GameObject> Screens()
        {
            // Only the roots named MainMenu and PauseMenu count. The main menu's screens are its
            // direct children, while the pause menu's sit under Container. Only children that are
            // themselves active are yielded.
            foreach (var root in Engine.Roots())
            {
                Transform holder = root.name == "MainMenu" ? root.transform : root.name == "PauseMenu" ? root.transform.Find("Container") : null;
                if (holder == null) continue;
                for (int i = 0; i < holder.childCount; i++)
                    if (holder.GetChild(i).gameObject.activeSelf) yield return holder.GetChild(i).gameObject;
            }
        }

        private static void Show()
        {
            var screens = Screens().ToList();
            // No open screen means the game is being played with the pause menu closed.
            if (screens.Count == 0) Console.WriteLine("[show] nothing open; playing");
            foreach (var s in screens)
            {
                Console.WriteLine($"[show] --- {s.name} ---");
                Lines(s, "");
            }
        }

        private static bool Holds(GameObject g, Func<GameObject, bool> test) => Engine.Below(g).Any(test);

        private static bool IsList(GameObject g) => g.GetComponent<LayoutGroup>() != null;

        /// <summary>A row per line; lists and anything holding one are opened up.</summary>
        private static void Lines(GameObject g, string indent)
        {
            for (int i = 0; i < g.transform.childCount; i++)
            {
                var c = g.transform.GetChild(i).gameObject;
                // Inactive children and anything named Templates are left out along with
                // everything under them.
                if (!c.activeSelf || c.name == "Templates") continue;
                if (c.GetComponent<GridLayoutGroup>() is GridLayoutGroup grid) { Grid(grid, indent); continue; }
                // A child that is a list, or holds an active list anywhere below it other than
                // itself, is opened up so each entry gets its own row. Only children named Card
                // add a two-space indent.
                if (Holds(c, x => x != c && x.activeSelf && IsList(x)) || IsList(c))
                {
                    Lines(c, c.name == "Card" ? indent + "  " : indent);
                    continue;
                }
                // Any other child prints as a single row made of its whole subtree.
                string text = Fragments(c);
                if (text.Length == 0) continue;
                // Children whose names start with "Section " print as "## " headings.
                Console.WriteLine("[show] " + indent + (c.name.StartsWith("Section ") ? "## " : "") + text);
            }
        }

        /// <summary>The lobby table: its rows as laid out, pads by the name on them.</summary>
        private static void Grid(GridLayoutGroup grid, string indent)
        {
            var pads = new List<string>();
            for (int i = 0; i < grid.transform.childCount; i++)
            {
                var c = grid.transform.GetChild(i).gameObject;
                if (!c.activeSelf) continue;
                string text = Fragments(c);
                // Cells that ignore the layout are printed apart as beside the table. Every other
                // active cell becomes a pad, and an empty one becomes "(player)".
                if (c.GetComponent<LayoutElement>()?.ignoreLayout == true) Console.WriteLine($"[show] {indent}{text} (beside the table)");
                else pads.Add(text.Length > 0 ? text : "(player)");
            }
            // Without a fixed column count, all pads go in one row. Five pads in two columns print
            // as rows of 2, 2 and 1. Math.Max keeps a zero count from stopping the loop from
            // advancing.
            int perRow = grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount ? grid.constraintCount : pads.Count;
            for (int i = 0; i < pads.Count; i += Math.Max(1, perRow))
                Console.WriteLine($"[show] {indent}| " + string.Join(" | ", pads.Skip(i).Take(Math.Max(1, perRow))) + " |");
        }

        /// <summary>What one row shows: texts, [buttons], (greyed buttons), tabs with * when chosen,
        /// {input boxes}, sliders with their values and (pic) for a picture such as an avatar.</summary>
        private static string Fragments(GameObject g)
        {
            if (!g.activeSelf) return "";
            // A button stops the descent, so its row shows only its label: [label] when usable and
            // (label) when greyed. Mark then adds * when the normal colour's blue is above 0.6, as
            // in (0.2, 0.4, 0.9), and otherwise ! when red is above 0.6 and green below 0.4, as in
            // (0.9, 0.2, 0.2).
            if (g.GetComponent<Button>() is Button b)
                return (b.interactable ? $"[{Plain(LabelOf(b))}]" : $"({Plain(LabelOf(b))})") + Mark(b.colors.normalColor);
            // A toggle shows as <label>, with * when it is on.
            if (g.GetComponent<Toggle>() is Toggle t) return $"<{Plain(LabelOf(t))}>{(t.isOn ? "*" : "")}";
            if (g.GetComponent<TMP_InputField>() is TMP_InputField f)
                return "{" + (f.text.Length > 0 ? f.text : (f.placeholder as TMP_Text)?.text) + "}";
            var parts = new List<string>();
            // For any other object, its picture, slider value and own text come first, followed by
            // its children's fragments, joined by two spaces.
            if (g.GetComponent<RawImage>()?.texture != null) parts.Add("(pic)");
            if (g.GetComponent<Slider>() is Slider s) parts.Add($"<slider {s.value.ToString(CultureInfo.InvariantCulture)}>");
            if (g.GetComponent<TMP_Text>() is TMP_Text txt && Plain(txt.text).Length > 0) parts.Add(Plain(txt.text));
            for (int i = 0; i < g.transform.childCount; i++)
            {
                string part = Fragments(g.transform.GetChild(i).gameObject);
                if (part.Length > 0) parts.Add(part);
            }
            return string.Join("  ", parts);
        }

        /// <summary>A button coloured as chosen (blue) gets *, one coloured as a warning (red) gets !.</summary>
        private static string Mark(Color c) => c.b > 0.6f ? "*" : c.r > 0.6f && c.g < 0.4f ? "!" : "";

        /// <summary>Text without its rich-text tags.</summary>
        private static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Trim();
    }
}
