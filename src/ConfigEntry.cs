/*
 * Base for one configuration row. Only BuildRowInto must be implemented; every other hook does
 * nothing by default, reports a 36px height, or returns the height the row was placed at.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace ValneTra.Config;

public abstract class ConfigEntry
{
    public string Label { get; protected set; }

    protected ConfigEntry(string label) { Label = label; }

    internal abstract void BuildRowInto(GameObject row, TMP_FontAsset font);

    public virtual void Draw(float x, float y, float width, GUIStyle labelStyle) { }

    public virtual float Height => 36f;

    /// <summary>
    /// The default ignores the width and keeps the placed height.
    /// </summary>
    internal virtual float MeasureHeight(float width, float placedHeight) => placedHeight;

    internal virtual void BuildRow(Transform parent, TMP_FontAsset font) { }

    internal virtual void OnUpdate() { }

    internal virtual void BindPrefs(MelonPreferences_Category cat) { }

    internal virtual void EndInteraction() { }

    internal virtual void CaptureDefault() { }

    internal virtual void RestoreDefault() { }
}
