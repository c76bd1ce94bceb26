// The host's part, standing in for the game's process and Unity's player loop: StartGame makes
// the stand-in game as a fresh start would, and Run plays one line of input as a frame (the line
// format is in README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppGame.Menu;
using Il2CppI2.Loc;
using Il2CppRewired;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Host
    {
        // Unity gives no order between behaviours; tests flip it to cover both.
        public static bool ReverseUpdates;

        public static void StartGame()
        {
            foreach (var o in Object.Live.ToList()) o.destroyed = true;
            Object.Live.Clear();
            new HarmonyLib.Harmony("StandIn.Host").UnpatchAll();
            MelonPreferences.Reset();
            MelonPreferences.Load();
            ReInput.Start();
            LocalizationManager.CurrentLanguage = "English";
            new GameObject("EventSystem").AddComponent<EventSystem>();
            new TMP_FontAsset { name = "GameFont" };
            NetworkMenu.Create();
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledTime += 1f / 60f;
            var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
            if (ReverseUpdates) behaviours.Reverse();
            foreach (var b in behaviours)
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                var update = b.GetType().GetMethod("Update", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (update != null) ((Action)Delegate.CreateDelegate(typeof(Action), b, update))();
            }
            Input.Down.Clear();
            Input.Held.Clear();
            Input.inputString = "";
            Input.mouseScrollDelta = Vector2.zero;
        }

        // One line: its tokens make one frame's input, then wait:N more empty frames run; the lines
        // that dump or a token that could not be used print are returned.
        public static List<string> Run(string line)
        {
            var output = new List<string>();
            var dump = false;
            var wait = 0;
            foreach (var token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = token.IndexOf(':');
                var arg = colon > 0 ? token[(colon + 1)..] : "";
                switch (colon > 0 ? token[..colon] : token)
                {
                    case "type": Input.inputString += arg; break;
                    case "click":
                        var at = Point(arg) ?? CenterOf(arg);
                        if (at == null) { output.Add($"(no visible text '{arg}')"); break; }
                        Input.mousePosition = at.Value;
                        Press(KeyCode.Mouse0);
                        break;
                    case "drag": Input.mousePosition = Point(arg) ?? Input.mousePosition; Input.Held.Add(KeyCode.Mouse0); break;
                    case "move": Input.mousePosition = Point(arg) ?? Input.mousePosition; break;
                    case "wheel": Input.mouseScrollDelta = new Vector2(0, float.Parse(arg, CultureInfo.InvariantCulture)); break;
                    case "lang": LocalizationManager.CurrentLanguage = arg; break;
                    case "reload": MelonPreferences.Load(); break;
                    case "wait": wait += int.Parse(arg); break;
                    case "dump": dump = true; break;
                    default:
                        if (!Enum.TryParse<KeyCode>(token, out var key)) { output.Add($"(unknown token '{token}')"); break; }
                        Press(key);
                        if (key == KeyCode.Backspace) Input.inputString += "\b";
                        break;
                }
            }
            Frame();
            for (var i = 0; i < wait; i++) Frame();
            if (dump) output.AddRange(Dump());
            return output;
        }

        static void Press(KeyCode key) { Input.Down.Add(key); Input.Held.Add(key); }

        static Vector3? Point(string arg)
        {
            var xy = arg.Split(',');
            return xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? new Vector3(x, y, 0) : null;
        }

        // The centre of the topmost visible text that reads exactly so.
        static Vector3? CenterOf(string text)
        {
            var hit = Graphic.Drawn().LastOrDefault(d => d.c is TextMeshProUGUI t && t.text == text);
            return hit.c == null ? null : hit.r.center;
        }

        // One line per visible text or toggle, back to front: what it shows and its screen rect
        // (pixels, origin bottom-left).
        public static List<string> Dump() => Graphic.Drawn()
            .Where(d => d.c is Toggle || d.c is TextMeshProUGUI { text.Length: > 0 })
            .Select(d => string.Create(CultureInfo.InvariantCulture,
                $"{(d.c is Toggle t ? (t.isOn ? "[on]" : "[off]") : ((TextMeshProUGUI)d.c).text.Replace("\n", "\\n"))} @ {d.r.x:0},{d.r.y:0} {d.r.width:0}x{d.r.height:0}"))
            .ToList();
    }
}
