using System;
using Il2CppInterop.Runtime;
using Il2CppRewired;
using UnityEngine;

namespace ValneTra.Config;

/// <summary>
/// Shared key-capture polling used by the keybind boxes. Once <c>Input.anyKeyDown</c> reports a
/// press, each KeyCode is tested on its own with <c>Input.GetKeyDown</c> to find which one it was.
/// Mouse buttons are KeyCodes too; the scroll wheel is not.
/// </summary>
internal static class KeyCapture
{
    /// <summary>
    /// This holds every KeyCode in enum value order. When several keys go down in one frame, the
    /// lowest value is returned.
    /// </summary>
    private static readonly KeyCode[] AllKeys =
        (KeyCode[])Enum.GetValues(typeof(KeyCode));

    /// <summary>
    /// The first KeyCode that was pressed this frame and that <paramref name="accept"/> allows, or
    /// <see cref="KeyCode.None"/> when there is nothing new. Escape is never returned. Which keys may
    /// be captured is decided by the caller through <paramref name="accept"/>.
    /// </summary>
    internal static KeyCode PollDown(Func<KeyCode, bool> accept)
    {
        // The full scan runs only on frames where some key went down.
        if (!UnityEngine.Input.anyKeyDown) return KeyCode.None;
        foreach (var kc in AllKeys)
        {
            // None is the "nothing pressed" result, and Escape is kept for cancelling capture.
            if (kc == KeyCode.None || kc == KeyCode.Escape) continue;
            if (accept != null && !accept(kc)) continue;
            if (UnityEngine.Input.GetKeyDown(kc)) return kc;
        }
        return KeyCode.None;
    }

    /// <summary>
    /// Mouse0 to Mouse6 are contiguous KeyCode values.
    /// </summary>
    internal static bool IsMouse(KeyCode kc) => kc >= KeyCode.Mouse0 && kc <= KeyCode.Mouse6;
}
