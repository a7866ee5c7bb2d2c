/*
 * Keeps comfort and sensitivity preferences in PlayerPrefs under "comfort."-prefixed keys, loading
 * every value on the first property access. Each setter ignores unchanged values, and the float
 * setters also clamp input and ignore non-finite values. On a real change, it writes and saves the
 * preference and raises Changed.
 */
using System;
using UnityEngine;

namespace MoonThemedGame.Interactions {
/// <summary>Shared, persistent values for view comfort controls and input sensitivity.</summary>
public static class ComfortSettings {
    public static event Action Changed;
    const string Prefix = "comfort.";
    /// <summary>
    /// loaded makes Load read PlayerPrefs only once per session.
    /// </summary>
    static bool loaded, shake, toggleCrouch;
    static float human, robot, tools, fov;

    static void Load() {
        if (loaded) return;
        loaded = true;
        human = Read("human", 1f, 0.2f, 3f); robot = Read("robot", 1f, 0.2f, 3f);
        tools = Read("tools", 1f, 0.2f, 3f); fov = Read("fov", 1f, 0f, 1.5f);
        shake = PlayerPrefs.GetInt(Prefix + "shake", 1) != 0;
        toggleCrouch = PlayerPrefs.GetInt(Prefix + "toggle-crouch", 0) != 0;
    }
    static float Read(string key, float fallback, float min, float max) {
        float value = PlayerPrefs.GetFloat(Prefix + key, fallback);
        // A stored NaN or infinity falls back to the default; other values are clamped, so a
        // stored 5 for human sensitivity reads as 3.
        return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, min, max);
    }
    static void Save() { PlayerPrefs.Save(); Changed?.Invoke(); }
    static void Set(ref float field, string key, float value, float min, float max) {
        if (float.IsNaN(value) || float.IsInfinity(value)) return;
        value = Mathf.Clamp(value, min, max);
        // Setting 4 when the value is already 3 clamps to 3 and returns without saving or raising
        // Changed.
        if (Mathf.Approximately(field, value)) return;
        field = value; PlayerPrefs.SetFloat(Prefix + key, value); Save();
    }

    public static float HumanSensitivity { get { Load(); return human; } set { Load(); Set(ref human, "human", value, 0.2f, 3f); } }
    public static float RobotSensitivity { get { Load(); return robot; } set { Load(); Set(ref robot, "robot", value, 0.2f, 3f); } }
    public static float ToolSensitivity { get { Load(); return tools; } set { Load(); Set(ref tools, "tools", value, 0.2f, 3f); } }
    public static float DynamicFov { get { Load(); return fov; } set { Load(); Set(ref fov, "fov", value, 0f, 1.5f); } }
    public static bool CameraShake {
        get { Load(); return shake; }
        set { Load(); if (shake == value) return; shake = value; PlayerPrefs.SetInt(Prefix + "shake", value ? 1 : 0); Save(); }
    }
    public static bool ToggleCrouch {
        get { Load(); return toggleCrouch; }
        set { Load(); if (toggleCrouch == value) return; toggleCrouch = value; PlayerPrefs.SetInt(Prefix + "toggle-crouch", value ? 1 : 0); Save(); }
    }
    /// <summary>
    /// Each assignment saves and raises Changed separately, so listeners may fire up to six times.
    /// </summary>
    public static void RestoreDefaults() { HumanSensitivity = RobotSensitivity = ToolSensitivity = DynamicFov = 1f; CameraShake = true; ToggleCrouch = false; }

    // Cached values and listeners are static; clear them at subsystem registration so a
    // play session without domain reload starts from stored preferences again.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { loaded = false; Changed = null; }
}
}
