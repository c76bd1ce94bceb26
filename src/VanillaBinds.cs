using Il2CppRewired;
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValneTra.Config
{
  // ---------------------------------------------------------------------------
  //  Vanilla Rewired bindings. Enumerates ReInput.mapping.Actions (userAssignable
  //  only, axes split per pole) and resolves/applies bindings through
  //  player.controllers.maps (keyboard + mouse), then persists via
  //  ReInput.userDataStore.Save().
  // ---------------------------------------------------------------------------
  internal static class VanillaBinds
  {
    /// <summary>
    /// One binding slot. MapId 0 means nothing is bound, and then TryWrite creates a new element
    /// map instead of replacing one. Map is the controller map that holds the element map.
    /// </summary>
    internal class Slot
    {
      public string Display = "—";
      public int MapId;
      public ControllerMap Map;
    }

    internal class Row
    {
      public string Action;
      public int ActionId;
      public Pole? PoleFilter;
      public readonly Slot[] Slots = { new Slot(), new Slot(), new Slot() }; // [0..1]=keyboard [2]=mouse
    }

    /// <summary>
    /// These caches are filled by TryRead. Until it has run, _maps is null and every write, clear
    /// or reset returns false.
    /// </summary>
    static Player.ControllerHelper.MapHelper _maps;
    static ControllerMap _kbFallbackMap;
    static ControllerMap _mouseFallbackMap;   // fallback map for new mouse bindings
    static Controller _mouse;                 // to map a mouse-button KeyCode -> button element id

    internal static List<Row> TryRead()
    {
      try
      {
        var player = ReInput.players.GetPlayer(0);
        if (player == null || player.controllers == null) return null;
        _maps = player.controllers.maps;
        if (_maps == null) return null;
        _mouse = player.controllers.hasMouse ? player.controllers.Mouse : null;
        _kbFallbackMap = FirstMap(ControllerType.Keyboard);
        _mouseFallbackMap = FirstMap(ControllerType.Mouse);

        var all = ReInput.mapping.Actions;
        if (all == null) return null;
        // The cast is needed only for Count. Elements are still read through the indexer on `all`.
        var coll = all.TryCast<Il2CppSystem.Collections.Generic.ICollection<InputAction>>();
        if (coll == null) return null;

        // userAssignable actions only. Button = one row, axis = two (Positive then Negative).
        // Ordered by (categoryId, id).
        var filtered = new System.Collections.Generic.List<InputAction>();
        int sz = coll.Count;
        for (int i = 0; i < sz; i++)
        {
          var a = all[i]; if (a == null || !a.userAssignable) continue;
          filtered.Add(a);
        }
        filtered.Sort((a, b) => a.categoryId != b.categoryId ? a.categoryId.CompareTo(b.categoryId) : a.id.CompareTo(b.id));

        var rows = new List<Row>(filtered.Count);
        foreach (var a in filtered)
        {
          if (a.type == InputActionType.Button)
          {
            rows.Add(new Row { ActionId = a.id, Action = FirstNonEmpty(a.descriptiveName, a.name), PoleFilter = null });
          }
          else
          {
            // If the action has no pole name, the label is its descriptive name with a sign, e.g.
            // "Move +" and "Move -".
            rows.Add(new Row { ActionId = a.id, Action = FirstNonEmpty(a.positiveDescriptiveName, a.descriptiveName + " +"), PoleFilter = Pole.Positive });
            rows.Add(new Row { ActionId = a.id, Action = FirstNonEmpty(a.negativeDescriptiveName, a.descriptiveName + " -"), PoleFilter = Pole.Negative });
          }
        }
        // This runs after _maps and both fallback maps are set, because FillSlots reads them.
        foreach (var r in rows) FillSlots(r);
        return rows;
      }
      catch (Exception e) { MelonLogger.Warning($"[POGConfig] VanillaBinds.TryRead: {e.Message}"); return null; }
    }

    static string FirstNonEmpty(string a, string b) => string.IsNullOrEmpty(a) ? b : a;

    static ControllerMap FirstMap(ControllerType type)
    {
      var list = new Il2CppSystem.Collections.Generic.List<ControllerMap>();
      _maps.GetAllMaps(type, list);
      return list.Count > 0 ? list[0] : null;
    }

    // Recompute slot displays for a row from Rewired's current element maps.
    // Keyboard: first two element maps of this row's pole. Mouse: the first one.
    internal static void FillSlots(Row row)
    {
      // Reset first, so a slot with no element map shows "—" and MapId 0, and a later write
      // creates instead of replaces.
      foreach (var s in row.Slots) { s.Display = "—"; s.MapId = 0; s.Map = null; }
      if (_maps == null) return;

      var list = new Il2CppSystem.Collections.Generic.List<ActionElementMap>();
      _maps.GetElementMapsWithAction(ControllerType.Keyboard, row.ActionId, true, list);
      int found = 0;
      // Only the first two matching keyboard element maps are shown. Any further ones stay bound
      // but can't be edited here.
      for (int i = 0; i < list.Count && found < 2; i++)
      {
        var em = list[i]; if (em == null) continue;
        // axes are bidirectional: keep only the pole of this row
        if (row.PoleFilter.HasValue && em.axisContribution != row.PoleFilter.Value) continue;
        row.Slots[found].Display = em.elementIdentifierName;
        row.Slots[found].MapId = em.id;
        row.Slots[found].Map = em.controllerMap;
        found++;
      }

      list = new Il2CppSystem.Collections.Generic.List<ActionElementMap>();
      _maps.GetElementMapsWithAction(ControllerType.Mouse, row.ActionId, true, list);
      for (int i = 0; i < list.Count; i++)
      {
        var em = list[i]; if (em == null) continue;
        if (row.PoleFilter.HasValue && em.axisContribution != row.PoleFilter.Value) continue;
        row.Slots[2].Display = em.elementIdentifierName;
        row.Slots[2].MapId = em.id;
        row.Slots[2].Map = em.controllerMap;
        break;
      }
    }

    // Bind slot slotIdx (0..1 keyboard, 2 mouse) of a row to a captured KeyCode.
    internal static bool TryWrite(Row row, int slotIdx, KeyCode kc)
    {
      try
      {
        if (_maps == null) return false;
        // Button rows have no pole filter and use default(Pole).
        Pole pole = row.PoleFilter ?? default(Pole); // neutral when not a dual-entry axis
        var slot = row.Slots[slotIdx];
        bool ok;
        int eid = -1;

        if (slotIdx < 2)
        {
          // An empty slot has no Map, so its new binding goes into the first keyboard map.
          var map = slot.Map ?? _kbFallbackMap; if (map == null) return false;
          ok = (slot.MapId != 0)
            ? map.ReplaceElementMap(slot.MapId, row.ActionId, pole, kc, ModifierKeyFlags.None)
            : map.CreateElementMap(row.ActionId, pole, kc, ModifierKeyFlags.None);
        }
        else
        {
          // Mouse button: capture delivers KeyCode.Mouse0..6.
          // Resolve the KeyCode to this controller's actual button element id first.
          if (kc < KeyCode.Mouse0 || kc > KeyCode.Mouse6) return false;
          // For example, Mouse2 gives index 2, the third entry in this mouse's button identifiers.
          eid = MouseButtonElementId((int)kc - (int)KeyCode.Mouse0);
          if (eid < 0) return false;
          var map = slot.Map ?? _mouseFallbackMap; if (map == null) return false;
          ok = (slot.MapId != 0)
            ? map.ReplaceElementMap(slot.MapId, row.ActionId, pole, eid, ControllerElementType.Button, AxisRange.Full, false)
            : map.CreateElementMap(row.ActionId, pole, eid, ControllerElementType.Button, AxisRange.Full, false);
        }

        // Persist only on success, refresh the row's slots, then read the
        // assignment back to confirm the right control and pole are bound.
        if (ok) SaveUserData();
        // Refresh even on failure, so the slots match what Rewired actually holds.
        FillSlots(row);
        if (!ok) { MelonLogger.Warning($"[POGConfig] Vanilla rebind '{row.Action}' → {kc}: Rewired rejected the assignment."); return false; }
        // For keyboard slots eid stays -1, and VerifyBound ignores it.
        bool verified = VerifyBound(row, slotIdx, kc, eid);
        if (!verified) MelonLogger.Warning($"[POGConfig] Vanilla rebind '{row.Action}' → {kc}: write reported OK but re-read does not show it.");
        return verified;
      }
      catch (Exception e) { MelonLogger.Warning($"[POGConfig] VanillaBinds.TryWrite: {e.Message}"); try { FillSlots(row); } catch {} return false; }
    }

    // Unbind slot slotIdx (delete its element map). Returns true on success.
    internal static bool TryClear(Row row, int slotIdx)
    {
      try
      {
        var slot = row.Slots[slotIdx];
        // A slot with an id but no map is treated as already clear.
        if (slot.MapId == 0 || slot.Map == null) return true; // nothing to clear
        bool ok = slot.Map.DeleteElementMap(slot.MapId);
        if (ok) SaveUserData();
        FillSlots(row);
        if (!ok) MelonLogger.Warning($"[POGConfig] Vanilla unbind '{row.Action}': delete failed.");
        return ok;
      }
      catch (Exception e) { MelonLogger.Warning($"[POGConfig] VanillaBinds.TryClear: {e.Message}"); return false; }
    }

    // Is an element map of this row's action (right pole, right control) stored
    // for the written slot? Used to confirm a write that reported success.
    static bool VerifyBound(Row row, int slotIdx, KeyCode kc, int mouseEid)
    {
      var list = new Il2CppSystem.Collections.Generic.List<ActionElementMap>();
      _maps.GetElementMapsWithAction(slotIdx < 2 ? ControllerType.Keyboard : ControllerType.Mouse, row.ActionId, true, list);
      for (int i = 0; i < list.Count; i++)
      {
        var em = list[i]; if (em == null) continue;
        if (row.PoleFilter.HasValue && em.axisContribution != row.PoleFilter.Value) continue;
        // Any element map of this action and pole with the same key or button counts, not only the
        // one in the written slot.
        if (slotIdx < 2) { if (em.keyCode == kc) return true; }
        else if (em.elementIdentifierId == mouseEid) return true;
      }
      return false;
    }

    static int MouseButtonElementId(int buttonIndex)
    {
      if (_mouse == null) return -1;
      var idents = _mouse.ButtonElementIdentifiers;
      if (idents == null) return -1;
      var coll = idents.TryCast<Il2CppSystem.Collections.Generic.ICollection<ControllerElementIdentifier>>();
      // A button index past this mouse's buttons gives -1, and TryWrite rejects the bind.
      if (coll == null || buttonIndex < 0 || buttonIndex >= coll.Count) return -1;
      var id = idents[buttonIndex];
      return id != null ? id.id : -1;
    }

    // Reload the default keyboard and mouse maps and save them.
    internal static bool RestoreDefaults()
    {
      try
      {
        if (_maps == null) return false;
        // Rows are not refreshed here. Callers must re-run FillSlots or TryRead to show the
        // defaults.
        _maps.LoadDefaultMaps(ControllerType.Keyboard);
        _maps.LoadDefaultMaps(ControllerType.Mouse);
        SaveUserData();
        return true;
      }
      catch (Exception e) { MelonLogger.Warning($"[POGConfig] VanillaBinds.RestoreDefaults: {e.Message}"); return false; }
    }

    static void SaveUserData()
    {
      // A failed save is only logged. Callers still report success for the in-memory change.
      try { var store = ReInput.userDataStore; if (store != null) store.Save(); }
      catch (Exception e) { MelonLogger.Warning($"[POGConfig] userDataStore.Save: {e.Message}"); }
    }
  }
}
