// Stand-ins for the game PEAK's own classes that src/ uses, written from their callers. The host sets the game up:
// it fills the fields that the game's scenes would, registers the services and raises the game's events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

public class LocalizedText
{
    public enum Language { English, Ukrainian }

    public static Language CURRENT_LANGUAGE;
    public static event Action OnLangugageChanged;

    public static void SetLanguage(Language language)
    {
        CURRENT_LANGUAGE = language;
        OnLangugageChanged?.Invoke();
    }
}

public class PauseMenuMainPage : MonoBehaviour
{
    private Button m_settingsButton; // set by the game's scene (the host sets it)

    private void Start() { }
}

// Shows and hides the pause menu on Escape.
public class PauseMenuHandler : MonoBehaviour
{
    public GameObject menu;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) menu.SetActive(!menu.activeSelf);
    }
}

public class PassportManager : MonoBehaviour
{
    public static PassportManager instance;
    public GameObject uiObject;
    public Text nameText;
    public Button[] buttons;
    public PassportDummy dummy;
    public Camera dummyCamera;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        instance = this;
        uiObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleOpen() => uiObject.SetActive(!uiObject.activeSelf);
}

// The character model in the passport; the stand-in renderer draws none, so there is nothing to dress.
public class PassportDummy : MonoBehaviour
{
    public void UpdateDummy() { }
}

// Dresses the local character: each number goes into the local player's customization data.
public static class CharacterCustomization
{
    private static CharacterCustomizationData Local =>
        GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData;

    public static void SetCharacterSkinColor(int index) => Local.currentSkin = index;
    public static void SetCharacterAccessory(int index) => Local.currentAccessory = index;
    public static void SetCharacterEyes(int index) => Local.currentEyes = index;
    public static void SetCharacterMouth(int index) => Local.currentMouth = index;
    public static void SetCharacterOutfit(int index) => Local.currentOutfit = index;
    public static void SetCharacterHat(int index) => Local.currentHat = index;
    public static void SetCharacterSash(int index) => Local.currentSash = index;
}

public class CharacterCustomizationData
{
    public int currentSkin, currentAccessory, currentEyes, currentMouth, currentOutfit, currentHat, currentSash;
}

public static class GameHandler
{
    public static readonly List<object> services = new();
    public static T GetService<T>() => services.OfType<T>().FirstOrDefault();
}

public class PersistentPlayerDataService
{
    private readonly Dictionary<Player, PersistentPlayerData> _data = new();

    public PersistentPlayerData GetPlayerData(Player player) =>
        _data.TryGetValue(player, out var data) ? data : _data[player] = new PersistentPlayerData();
}

public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new();
}
