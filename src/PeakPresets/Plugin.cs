/*
 * Adds a presets button to the game's pause menu and passport screen through Harmony patches, and
 * both buttons toggle the shared PresetsWindow instance. The plugin's Awake applies every patch in
 * this assembly and creates a persistent runner object carrying a PresetsWindow component. While
 * that window reports itself open, the pause menu handler's Update is skipped. Each injector first
 * looks for its button by object name under the target parent, so repeated calls do not add a
 * second copy.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PeakPresets;

/// <summary>
/// Runs after the pause page's Start and adds a button laid out like the private settings button,
/// placed right after it.
/// </summary>
[HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
public static class PauseMenuMainPage_Start_Patch
{
    static void Postfix(PauseMenuMainPage __instance)
    {
        try
        {
            // The settings button is a private field, so it is read by reflection; if it is not a
            // Button, the page is left unchanged.
            var settingsField = AccessTools.Field(typeof(PauseMenuMainPage), "m_settingsButton");
            var settings = settingsField.GetValue(__instance) as Button;
            if (settings == null) return;

            var parent = settings.transform.parent;
            // The name lookup keeps a second Start on the same page from adding a duplicate.
            if (parent.Find("PeakPresetsButton") != null) return;

            var settingsRect = settings.GetComponent<RectTransform>();

            var go = new GameObject("PeakPresetsButton", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var rect = go.GetComponent<RectTransform>();
            // Copying size, anchors, pivot and scale makes the new button fit the same layout as
            // the settings button.
            rect.sizeDelta = settingsRect.sizeDelta;
            rect.anchorMin = settingsRect.anchorMin;
            rect.anchorMax = settingsRect.anchorMax;
            rect.pivot = settingsRect.pivot;
            rect.localScale = settingsRect.localScale;

            var img = go.AddComponent<Image>();
            var origImg = settings.GetComponent<Image>();
            // Reuses the settings sprite when there is one; the Sliced type keeps its borders
            // intact when the image is stretched.
            if (origImg != null) img.sprite = origImg.sprite;
            img.type = Image.Type.Sliced;
            img.color = new Color(0.25f, 0.55f, 0.6f);

            var btn = go.AddComponent<Button>();
            // The window is looked up at click time, so a click does nothing while no instance
            // exists.
            btn.onClick.AddListener(() =>
            {
                if (PresetsWindow.Instance != null)
                    PresetsWindow.Instance.Toggle();
            });

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            var textRect = textGo.GetComponent<RectTransform>();
            // Full anchors with zero offsets stretch the label over the whole button.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var text = textGo.AddComponent<Text>();
            var font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            // Tries the other built-in font name when the first lookup returns null.
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.font = font;
            text.fontSize = 20;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.text = Loc.T("ПРЕСЕТИ", "PRESETS");

            // Relabels the button on a language change; the null check skips the update once the
            // label has been destroyed, since destroyed Unity objects compare equal to null.
            LocalizedText.OnLangugageChanged += () =>
            {
                if (text != null)
                    text.text = Loc.T("ПРЕСЕТИ", "PRESETS");
            };

            // Puts the button directly after settings in sibling order, which sets its place when
            // the parent lays out children by that order.
            go.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);
        }
        catch (Exception ex)
        {
            // Any failure is logged and leaves the pause menu working without the extra button.
            Debug.LogError("[PeakPresets] Failed to inject pause menu button: " + ex);
        }
    }
}

[HarmonyPatch(typeof(PauseMenuHandler), "Update")]
public static class PauseMenuHandler_Update_Patch
{
    /// <summary>
    /// Returning false skips the original Update while the presets window is open, so the pause
    /// menu's own per-frame handling does not run underneath it.
    /// </summary>
    static bool Prefix()
    {
        if (PresetsWindow.Instance != null && PresetsWindow.Instance.IsOpen)
            return false;
        return true;
    }
}

[HarmonyPatch(typeof(PassportManager), "Initialize")]
public static class PassportManager_Initialize_Patch
{
    /// <summary>
    /// Injects once the passport is initialized; the ToggleOpen patch tries again, and the
    /// injector's name check keeps it to one button.
    /// </summary>
    static void Postfix(PassportManager __instance)
    {
        PassportButtonInjector.EnsureButton(__instance);
    }
}

[HarmonyPatch(typeof(PassportManager), "ToggleOpen")]
public static class PassportManager_ToggleOpen_Patch
{
    static void Postfix(PassportManager __instance)
    {
        PassportButtonInjector.EnsureButton(__instance);
    }
}

public static class PassportButtonInjector
{
    /// <summary>
    /// Picks a parent in this order: the name text's parent, then the first button's parent, then
    /// the UI object itself; if none is found, nothing is added.
    /// </summary>
    public static void EnsureButton(PassportManager pm)
    {
        try
        {
            if (pm == null) return;

            Transform parent = null;
            if (pm.nameText != null)
                parent = pm.nameText.transform.parent;
            if (parent == null && pm.buttons != null && pm.buttons.Length > 0 && pm.buttons[0] != null)
                parent = pm.buttons[0].transform.parent;
            if (parent == null && pm.uiObject != null)
                parent = pm.uiObject.transform;

            if (parent == null) return;

            // An existing button with this name means an earlier call already injected it.
            if (parent.Find("PeakPresetsPassportButton") != null) return;

            var go = new GameObject("PeakPresetsPassportButton", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var rect = go.GetComponent<RectTransform>();
            // A top-right anchor and pivot place the 150 by 40 button 10 units left of and 70
            // units below the parent's top-right corner.
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-10f, -70f);
            rect.sizeDelta = new Vector2(150f, 40f);

            var img = go.AddComponent<Image>();
            img.color = new Color(0.25f, 0.55f, 0.6f, 0.95f);

            var btn = go.AddComponent<Button>();
            btn.onClick.AddListener(() =>
            {
                if (PresetsWindow.Instance != null)
                    PresetsWindow.Instance.Toggle();
            });

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            var textRect = textGo.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var text = textGo.AddComponent<Text>();
            var font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.font = font;
            text.fontSize = 16;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.text = Loc.T("Пресети", "Presets");

            LocalizedText.OnLangugageChanged += () =>
            {
                if (text != null)
                    text.text = Loc.T("Пресети", "Presets");
            };
        }
        catch (Exception ex)
        {
            // Failures are logged so that the passport still opens without the button.
            Debug.LogError("[PeakPresets] Failed to inject passport button: " + ex);
        }
    }
}

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "valberel.peak.presets";
    public const string PluginName = "PeakPresets";
    public const string PluginVersion = "1.0.0";

    private Harmony _harmony;

    /// <summary>
    /// The Harmony id is the plugin GUID, and PatchAll applies every HarmonyPatch class in this
    /// assembly.
    /// </summary>
    private void Awake()
    {
        Logger.LogInfo($"[{PluginName}] Loading v{PluginVersion}...");

        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll();

        var runner = new GameObject("PeakPresetsRunner");
        // DontDestroyOnLoad keeps the runner and its window alive across scene loads.
        Object.DontDestroyOnLoad(runner);
        runner.AddComponent<PresetsWindow>();

        Logger.LogInfo($"[{PluginName}] Loaded.");
    }
}
