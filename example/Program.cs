// The host's part: sets up the stand-in game, loads the plug-in through the BepInEx stand-in, as BepInEx would,
// then runs the commands read from standard input, one a line, each followed by a frame.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

public static class Game
{
    /// <summary>
    /// Takes the save folder from the first argument, "saves" when there is none, and reads lines
    /// until standard input ends; each line is echoed after "&gt; " so every result can be matched
    /// to its command.
    /// </summary>
    public static void Main(string[] args)
    {
        Setup(args.FirstOrDefault() ?? "saves");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            Run(line);
        }
    }

    // What the game would have: the local player and its data, a pause menu and a passport; then the plug-in.
    public static void Setup(string folder)
    {
        // Set before LoadPlugins at the end, because the plug-in's Awake runs inside that call and
        // sees whatever path is set by then.
        Application.persistentDataPath = folder;
        PhotonNetwork.LocalPlayer = new Player();
        // Cleared before adding, so that calling Setup again keeps one PersistentPlayerDataService
        // instead of adding a second.
        GameHandler.services.Clear();
        GameHandler.services.Add(new PersistentPlayerDataService());
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;

        // Builds PauseMenu/MainPage with RESUME, SETTINGS and QUIT buttons, each holding its label
        // in a child Text.
        var handler = new GameObject("PauseMenu", typeof(RectTransform), typeof(PauseMenuHandler)).GetComponent<PauseMenuHandler>();
        handler.menu = new GameObject("MainPage", typeof(RectTransform), typeof(PauseMenuMainPage));
        handler.menu.transform.SetParent(handler.transform, false);
        AddButton(handler.menu.transform, "ResumeButton", "RESUME");
        var settings = AddButton(handler.menu.transform, "SettingsButton", "SETTINGS");
        AddButton(handler.menu.transform, "QuitButton", "QUIT");
        // m_settingsButton is not public, so it is reached by name through reflection and given
        // the SETTINGS button made above.
        AccessTools.Field(typeof(PauseMenuMainPage), "m_settingsButton").SetValue(handler.menu.GetComponent<PauseMenuMainPage>(), settings);
        // Hidden at start, so Find refuses any path under PauseMenu/MainPage and show leaves it
        // out until something activates it.
        handler.menu.SetActive(false);

        // Builds Passport with PassportUI (Page/NameText, Buttons/Hat, Buttons/Outfit), an
        // inactive Dummy and a DummyCamera; every field is filled before Initialize is called.
        var passport = new GameObject("Passport", typeof(PassportManager)).GetComponent<PassportManager>();
        passport.uiObject = Child(passport.transform, "PassportUI");
        passport.nameText = Child(Child(passport.uiObject.transform, "Page").transform, "NameText").AddComponent<Text>();
        passport.nameText.text = "Climber";
        var buttons = Child(passport.uiObject.transform, "Buttons").transform;
        passport.buttons = new[] { AddButton(buttons, "Hat", "HAT"), AddButton(buttons, "Outfit", "OUTFIT") };
        passport.dummy = Child(passport.transform, "Dummy").AddComponent<PassportDummy>();
        passport.dummy.gameObject.SetActive(false);
        passport.dummyCamera = Child(passport.transform, "DummyCamera").AddComponent<Camera>();
        // Camera.Render fills its target with this colour, so any picture taken through this
        // camera is this one colour.
        passport.dummyCamera.backgroundColor = new Color(0.3f, 0.5f, 0.8f);
        passport.Initialize();

        // Each plug-in class in the PeakPresets assembly is added to a new BepInEx_Manager object
        // and its Awake runs at once, after all the objects above exist.
        Chainloader.LoadPlugins(Assembly.Load("PeakPresets"));
    }

    // Runs one command; false when it could not.
    public static bool Run(string line)
    {
        // At most three parts, so the last one keeps its spaces: "type A/B my name" gives words[2]
        // = "my name". A missing part makes words[1] throw, which the catch reports.
        var words = line.Split(' ', 3);
        try
        {
            switch (words[0])
            {
                case "key":
                    // The key counts as down only in the frame run below, because RunFrame clears
                    // it at the end.
                    Input.Press(Enum.Parse<KeyCode>(words[1]));
                    break;
                case "click":
                    Find(words[1]).GetComponent<Button>().onClick.Invoke();
                    break;
                case "type":
                    var field = Find(words[1]).GetComponent<InputField>();
                    // With no third word the field is emptied; onEndEdit gets the value read back
                    // from field.text, already cut to the field's characterLimit.
                    field.text = words.Length > 2 ? words[2] : "";
                    field.onEndEdit.Invoke(field.text);
                    break;
                // Must stay ahead of the plain "look" case, which would otherwise take this line
                // too.
                case "look" when words.Length == 1:
                    var look = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData;
                    Console.WriteLine($"{look.currentSkin} {look.currentAccessory} {look.currentEyes} {look.currentMouth} {look.currentOutfit} {look.currentHat} {look.currentSash}");
                    break;
                case "look":
                    // The line is split again because words holds at most three parts; seven
                    // numbers are needed, skin first and sash last, and with fewer the setters
                    // before the missing one have already run when the error is reported.
                    var n = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(int.Parse).ToArray();
                    CharacterCustomization.SetCharacterSkinColor(n[0]);
                    CharacterCustomization.SetCharacterAccessory(n[1]);
                    CharacterCustomization.SetCharacterEyes(n[2]);
                    CharacterCustomization.SetCharacterMouth(n[3]);
                    CharacterCustomization.SetCharacterOutfit(n[4]);
                    CharacterCustomization.SetCharacterHat(n[5]);
                    CharacterCustomization.SetCharacterSash(n[6]);
                    break;
                case "lang":
                    LocalizedText.SetLanguage(Enum.Parse<LocalizedText.Language>(words[1]));
                    break;
                case "passport":
                    PassportManager.instance.ToggleOpen();
                    break;
                case "wait":
                    // The invariant culture makes "0.5" mean half a second in any locale; frames
                    // run until Host.time reaches the target, about 30 for "wait 1" and none for
                    // "wait 0".
                    var until = Host.time + float.Parse(words[1], CultureInfo.InvariantCulture);
                    while (Host.time < until) Host.RunFrame();
                    // Returns here because the frames have already run; no extra frame follows a
                    // wait.
                    return true;
                case "show":
                    // With a path only that subtree is printed, otherwise every root in order;
                    // printing runs no frame.
                    foreach (Transform t in words.Length > 1 ? new[] { Find(words[1]).transform } : Host.Roots.ToArray())
                        Show(t, 0);
                    return true;
                default:
                    throw new ArgumentException("unknown command");
            }
            // Every other command is followed by exactly one frame, so Start, Update and due
            // coroutines react before the next line is read.
            Host.RunFrame();
            return true;
        }
        catch (Exception ex)
        {
            // Errors from parsing, from Find or from the game code a command calls all end here,
            // and Main goes on with the next line.
            Console.WriteLine($"Cannot run '{line}': {ex.Message}");
            return false;
        }
    }

    // The active object at PATH: object names from a root object down, joined by '/'.
    public static GameObject Find(string path)
    {
        // The first name picks a root and the rest goes to Transform.Find:
        // "Passport/PassportUI/Buttons/Hat" takes root "Passport", then looks up
        // "PassportUI/Buttons/Hat" below it.
        var names = path.Split('/', 2);
        // When several roots share a name, the first in Host.Roots wins.
        var root = Host.Roots.FirstOrDefault(t => t.name == names[0]);
        var found = names.Length == 1 ? root : root?.Find(names[1]);
        // An object that exists but is hidden, by itself or by any parent, counts as not found.
        if (found == null || !found.gameObject.activeInHierarchy) throw new ArgumentException("nothing shown at " + path);
        return found.gameObject;
    }

    private static void Show(Transform t, int depth)
    {
        // A hidden object is skipped with its whole subtree; starting from a root or a Find
        // result, this matches activeInHierarchy.
        if (!t.gameObject.activeSelf) return;
        var line = new string(' ', 2 * depth) + t.name;
        if (t.GetComponent<Text>() is Text text) line += $" \"{text.text}\"";
        if (t.GetComponent<Button>() != null) line += " [button]";
        if (t.GetComponent<InputField>() != null) line += " [input]";
        if (t.GetComponent<RawImage>()?.texture is Texture tex) line += $" <{tex.width}x{tex.height}>";
        Console.WriteLine(line);
        foreach (Transform child in t) Show(child, depth + 1);
    }

    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private static Button AddButton(Transform parent, string name, string label)
    {
        var go = Child(parent, name);
        // The label sits on a child named "Text", so show prints it one level below the button;
        // the Button is returned for callers to keep.
        Child(go.transform, "Text").AddComponent<Text>().text = label;
        return go.AddComponent<Button>();
    }
}
