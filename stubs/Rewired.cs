// Stand-in for Rewired (the game's input library) as Il2CppInterop exposes it: the stand-in game's
// actions, player 0 with one keyboard and one mouse map, and a plain-text save of those maps.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using G = Il2CppSystem.Collections.Generic;

namespace Il2CppRewired;

public enum ControllerType { Keyboard, Mouse, Joystick, Custom }
public enum Pole { Positive = 0, Negative = 1 }
public enum InputActionType { Axis, Button }
public enum ModifierKeyFlags { None }
public enum ControllerElementType { Axis, Button }
public enum AxisRange { Full, Positive, Negative }

public class InputAction
{
    public int id, categoryId;
    public string name, descriptiveName, positiveDescriptiveName, negativeDescriptiveName;
    public InputActionType type = InputActionType.Button;
    public bool userAssignable = true;
}

public class ControllerElementIdentifier { public int id; public string name; }

public class Controller { public G.IList<ControllerElementIdentifier> ButtonElementIdentifiers; }

public class ActionElementMap
{
    public int id, elementIdentifierId;
    public ControllerMap controllerMap;
    public Pole axisContribution;
    public string elementIdentifierName;
    public KeyCode keyCode;
    internal int actionId;
}

public class ControllerMap
{
    internal readonly ControllerType type;
    internal readonly List<ActionElementMap> elements = new();
    internal ControllerMap(ControllerType t) => type = t;
    bool Kb => type == ControllerType.Keyboard;

    /// <summary>
    /// This stub ignores the modifier flags, element type, axis range and invert arguments, whereas
    /// Rewired keeps them on the element map it makes.
    /// </summary>
    public bool CreateElementMap(int actionId, Pole pole, KeyCode key, ModifierKeyFlags mods) => Kb && Put(0, actionId, pole, (int)key);
    public bool ReplaceElementMap(int id, int actionId, Pole pole, KeyCode key, ModifierKeyFlags mods) => id != 0 && Kb && Put(id, actionId, pole, (int)key);
    public bool CreateElementMap(int actionId, Pole pole, int elementId, ControllerElementType t, AxisRange r, bool invert) => Put(0, actionId, pole, elementId);
    public bool ReplaceElementMap(int id, int actionId, Pole pole, int elementId, ControllerElementType t, AxisRange r, bool invert) => id != 0 && Put(id, actionId, pole, elementId);
    public bool DeleteElementMap(int id) => elements.RemoveAll(e => e.id == id) > 0;

    // id 0 appends a new element map; any other id rewrites that one in place. On a keyboard map
    // the element id is the KeyCode's value.
    internal bool Put(int id, int actionId, Pole pole, int eid)
    {
        bool ok = Kb ? eid > 0 && eid < (int)KeyCode.Mouse0 && Enum.IsDefined(typeof(KeyCode), eid) : eid >= 0 && eid < ReInput.MouseNames.Length;
        var em = id == 0 ? new ActionElementMap { controllerMap = this } : elements.Find(e => e.id == id);
        if (!ok || em == null || !ReInput.HasAction(actionId)) return false;
        if (id == 0) { em.id = ++ReInput.lastId; elements.Add(em); }
        em.actionId = actionId; em.axisContribution = pole; em.elementIdentifierId = eid;
        if (Kb) em.keyCode = (KeyCode)eid;
        em.elementIdentifierName = Kb ? em.keyCode.ToString() : ReInput.MouseNames[eid];
        return true;
    }
}

public class Player
{
    public ControllerHelper controllers = new();

    public class ControllerHelper
    {
        public MapHelper maps = new();
        public bool hasMouse = true;
        public Controller Mouse;

        public class MapHelper
        {
            internal List<ControllerMap> all = new();

            public void GetAllMaps(ControllerType type, G.List<ControllerMap> results)
            { foreach (var m in all) if (m.type == type) results.Add(m); }

            /// <summary>
            /// skipDisabled is ignored here; in Rewired, true leaves out element maps that belong
            /// to disabled controller maps.
            /// </summary>
            public void GetElementMapsWithAction(ControllerType type, int actionId, bool skipDisabled, G.List<ActionElementMap> results)
            { foreach (var m in all) if (m.type == type) foreach (var e in m.elements) if (e.actionId == actionId) results.Add(e); }

            /// <summary>
            /// The defaults are fixed in this stub and it makes none for joysticks or custom
            /// controllers, whereas Rewired loads the maps set up for the player in its editor
            /// data.
            /// </summary>
            public void LoadDefaultMaps(ControllerType type)
            {
                all.RemoveAll(m => m.type == type);
                var m = new ControllerMap(type);
                if (type == ControllerType.Mouse) m.Put(0, 3, Pole.Positive, 3);
                else if (type == ControllerType.Keyboard)
                    foreach (var (a, p, k) in new[] { (0, 0, KeyCode.D), (0, 0, KeyCode.RightArrow), (0, 1, KeyCode.A), (0, 1, KeyCode.LeftArrow),
                        (1, 0, KeyCode.Space), (2, 0, KeyCode.E), (4, 0, KeyCode.Escape) }) m.Put(0, a, (Pole)p, (int)k);
                else return; // player 0 has no other controllers
                all.Add(m);
            }
        }
    }
}

public class UserDataStore
{
    internal const string SavePath = "UserData/ControllerMaps.txt";

    public void Save()
    {
        var lines = new List<string> { "# controllerType actionId pole elementId" };
        foreach (var m in ReInput.player.controllers.maps.all)
            foreach (var e in m.elements) lines.Add($"{(int)m.type} {e.actionId} {(int)e.axisContribution} {e.elementIdentifierId}");
        Directory.CreateDirectory("UserData");
        File.WriteAllLines(SavePath, lines);
    }
}

public static class ReInput
{
    public class PlayerHelper { public Player GetPlayer(int id) => id == 0 ? player : null; }
    public class MappingHelper { public G.IList<InputAction> Actions; }

    public static PlayerHelper players;
    public static MappingHelper mapping;
    public static UserDataStore userDataStore;
    internal static Player player;
    internal static int lastId;
    // Indexed by mouse element id.
    internal static readonly string[] MouseNames = { "Mouse Horizontal", "Mouse Vertical", "Mouse Wheel",
        "Left Mouse Button", "Right Mouse Button", "Mouse Button 3", "Mouse Button 4", "Mouse Button 5" };

    internal static bool HasAction(int id) { for (int i = 0; i < mapping.Actions.Count; i++) if (mapping.Actions[i].id == id) return true; return false; }

    internal static void Start()
    {
        lastId = 0;
        var actions = new G.List<InputAction>();
        foreach (var (id, name, desc, cat) in new[] { (0, "MoveHorizontal", "Move", 0), (1, "Jump", "Jump", 0), (2, "Interact", "Interact", 1), (3, "Attack", "Attack", 0), (4, "Pause", "Pause", 0) })
            actions.Add(new InputAction { id = id, name = name, descriptiveName = desc, categoryId = cat });
        actions[0].type = InputActionType.Axis;
        actions[0].positiveDescriptiveName = "Move Right";
        actions[0].negativeDescriptiveName = "Move Left";
        actions[4].userAssignable = false;
        mapping = new MappingHelper { Actions = actions };
        players = new(); userDataStore = new();

        var buttons = new G.List<ControllerElementIdentifier>();
        for (int i = 3; i < MouseNames.Length; i++) buttons.Add(new ControllerElementIdentifier { id = i, name = MouseNames[i] });
        player = new Player();
        player.controllers.Mouse = new Controller { ButtonElementIdentifiers = buttons };
        var maps = player.controllers.maps;
        if (!File.Exists(UserDataStore.SavePath)) { maps.LoadDefaultMaps(ControllerType.Keyboard); maps.LoadDefaultMaps(ControllerType.Mouse); return; }

        ControllerMap kb = new(ControllerType.Keyboard), mouse = new(ControllerType.Mouse);
        maps.all.Add(kb); maps.all.Add(mouse);
        // Lines that aren't four numbers (the header, damage) are skipped.
        foreach (var line in File.ReadAllLines(UserDataStore.SavePath))
        {
            var v = Array.ConvertAll(line.Split(' '), s => int.TryParse(s, out var n) ? n : -1);
            if (v.Length == 4 && v[0] is 0 or 1 && v[2] is 0 or 1) (v[0] == 0 ? kb : mouse).Put(0, v[1], (Pole)v[2], v[3]);
        }
    }
}
