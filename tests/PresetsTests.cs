using System;
using System.IO;
using System.Linq;
using BigGustave;
using HarmonyLib;
using PeakPresets;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// Each test starts the stand-in game with the plug-in, as example/ does, in a folder of its own.
public class PresetsTests : IDisposable
{
    private const string Grid = "PeakPresets_Canvas/Panel/Grid/";
    private const string Status = "PeakPresets_Canvas/Panel/Status";
    /// <summary>
    /// A new temporary folder for each test instance, handed to Game.Setup and deleted with
    /// everything in it by Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public PresetsTests() => StartGame();

    public void Dispose()
    {
        Host.Reset();
        Directory.Delete(_folder, true);
    }

    private void StartGame()
    {
        Host.Reset();
        // UnpatchAll with no id removes every Harmony patch, so patches from an earlier start are
        // not still applied when Game.Setup runs again.
        new Harmony("tests").UnpatchAll();
        Game.Setup(_folder);
    }

    /// <summary>
    /// Stops at the first command that returns false, and passes that command as the failure
    /// message.
    /// </summary>
    private static void Run(params string[] lines)
    {
        foreach (var line in lines) Assert.True(Game.Run(line), line);
    }

    private static bool IsOpen => PresetsWindow.Instance.IsOpen;
    private static bool Shown(string path) => Game.Run("show " + path);
    /// <summary>
    /// Takes the first Text under the object, so a button's label on a child is found as well as a
    /// Text on the object itself.
    /// </summary>
    private static string Text(string path) => Game.Find(path).GetComponentInChildren<Text>().text;

    private static int[] Look()
    {
        // Reads the same customization data that CharacterCustomization writes, in the order skin,
        // accessory, eyes, mouth, outfit, hat, sash, which the "look" command's seven numbers
        // follow.
        var d = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData;
        return new[] { d.currentSkin, d.currentAccessory, d.currentEyes, d.currentMouth, d.currentOutfit, d.currentHat, d.currentSash };
    }

    [Fact]
    public void PluginOpensWithF6AndClosesWithF6EscapeBackAndDim()
    {
        Assert.NotNull(PresetsWindow.Instance);
        Run("key F6");
        Assert.True(IsOpen);
        Run("key F6");
        Assert.False(IsOpen);
        // The window is reopened with F6 before each of the three closing routes.
        foreach (var close in new[] { "key Escape", "click PeakPresets_Canvas/Panel/BackButton", "click PeakPresets_Canvas/Dim" })
        {
            Run("key F6", close);
            Assert.False(IsOpen, close);
        }
    }

    [Fact]
    public void SaveKeepsTheLookAndA512PhotoAcrossStarts()
    {
        Run("key F6", "look 3 1 4 1 5 9 2", $"click {Grid}Slot_0/SaveBtn");
        Assert.Equal("Saved!", Text(Status));
        Assert.False(PassportManager.instance.uiObject.activeSelf);
        Assert.False(PassportManager.instance.dummy.gameObject.activeSelf);
        // The status text is empty by the time "wait 3" has run.
        Run("wait 3");
        Assert.Equal("", Text(Status));

        var slot = PresetStorage.Load().slots[0];
        Assert.Equal(new[] { 3, 1, 4, 1, 5, 9, 2 }, new[] { slot.skin, slot.accessory, slot.eyes, slot.mouth, slot.outfit, slot.hat, slot.sash });
        // The photo is stored as base64 PNG text and decoded with BigGustave to check its size.
        var png = Png.Open(Convert.FromBase64String(slot.photoBase64));
        Assert.Equal((512, 512), (png.Width, png.Height));

        // Starting again over the same folder shows the slot and its photo are read back from
        // disk.
        StartGame();
        Run("key F6");
        Assert.Equal(512, Game.Find(Grid + "Slot_0/Photo").GetComponent<RawImage>().texture.height);
        Assert.True(Shown(Grid + "Slot_0/LoadBtn"));
    }

    [Fact]
    public void SaveFailsWithoutPlayerDataAndSkipsThePhotoWithoutPassport()
    {
        // With no services, GetService returns null, so there is no player data to save and slot 0
        // stays empty.
        GameHandler.services.Clear();
        Run("key F6", $"click {Grid}Slot_0/SaveBtn");
        Assert.Equal("Save failed (see log)", Text(Status));
        Assert.False(Shown(Grid + "Slot_0/LoadBtn"));
        Assert.False(PresetStorage.Load().slots[0].hasData);

        // A fresh service gives an all-zero look. Without a PassportManager the save still
        // succeeds, but with an empty photo.
        GameHandler.services.Add(new PersistentPlayerDataService());
        Object.Destroy(PassportManager.instance.gameObject);
        Run($"click {Grid}Slot_0/SaveBtn");
        Assert.Equal("Saved!", Text(Status));
        var slot = PresetStorage.Load().slots[0];
        Assert.True(slot.hasData);
        Assert.Equal("", slot.photoBase64);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"slots\":[{\"hasData\":true}]}")]
    public void APresetsFileThatIsNotJsonOrHoldsOtherThan20SlotsGives20EmptySlots(string json)
    {
        Directory.CreateDirectory(Path.Combine(_folder, "PeakPresets"));
        // The one-slot file is valid JSON, yet Load still returns 20 empty slots.
        File.WriteAllText(Path.Combine(_folder, "PeakPresets", "presets.json"), json);
        var data = PresetStorage.Load();
        Assert.Equal(20, data.slots.Length);
        Assert.All(data.slots, s => Assert.False(s.hasData));
    }

    [Fact]
    public void LoadPutsTheSavedLookBackAndAnEmptySlotChangesNothing()
    {
        Run("key F6", "look 3 1 4 1 5 9 2", $"click {Grid}Slot_0/SaveBtn", "look 0 0 0 0 0 0 0", $"click {Grid}Slot_0/LoadBtn");
        Assert.Equal("Loaded!", Text(Status));
        Assert.Equal(new[] { 3, 1, 4, 1, 5, 9, 2 }, Look());

        Assert.False(Shown(Grid + "Slot_1/LoadBtn"));
        Run("look 0 0 0 0 0 0 0");
        // The hidden load button's onClick is invoked directly, to show that loading an empty slot
        // leaves all seven values at zero.
        Host.Roots.Single(r => r.name == "PeakPresets_Canvas").Find("Panel/Grid/Slot_1/LoadBtn").GetComponent<Button>().onClick.Invoke();
        Assert.Equal(new int[7], Look());
    }

    [Fact]
    public void RenameTrimsKeeps16CharactersFallsBackToTheDefaultAndIsKept()
    {
        const string input = Grid + "Slot_1/NameInput";
        // The surrounding spaces are trimmed, and the input field is hidden once the edit ends.
        Run("key F6", $"click {Grid}Slot_1/Name", $"type {input}   Climber  ");
        Assert.Equal("Climber", Text(Grid + "Slot_1/Name"));
        Assert.False(Shown(input));

        Run($"click {Grid}Slot_1/Name");
        Assert.Equal("Climber", Game.Find(input).GetComponent<InputField>().text);
        // Only the first 16 characters are kept: "Mountain Climber" is 8 + 1 + 7 = 16.
        Run($"type {input} Mountain Climber Supreme");
        StartGame();
        Run("key F6");
        Assert.Equal("Mountain Climber", Text(Grid + "Slot_1/Name"));

        // A blank name is stored as "" and shown as the default, numbered from one: slot index 1
        // shows "Preset 2".
        Run($"click {Grid}Slot_1/Name", $"type {input}    ");
        Assert.Equal("Preset 2", Text(Grid + "Slot_1/Name"));
        Assert.Equal("", PresetStorage.Load().slots[1].name);
    }

    [Fact]
    public void PauseMenuGetsOnePresetsButtonAfterSettingsAndEscapeThenClosesOnlyTheWindow()
    {
        // Escape opens, closes and reopens the pause menu; the button is added just once and sits
        // right after SettingsButton.
        Run("key Escape", "key Escape", "key Escape");
        var page = Game.Find("PauseMenu/MainPage").transform;
        Assert.Single(page.Cast<Transform>(), t => t.name == "PeakPresetsButton");
        Assert.Equal(page.Find("SettingsButton").GetSiblingIndex() + 1, page.Find("PeakPresetsButton").GetSiblingIndex());

        Run("click PauseMenu/MainPage/PeakPresetsButton");
        Assert.True(IsOpen);
        Run("click PauseMenu/MainPage/PeakPresetsButton");
        Assert.False(IsOpen);
        // With the window open, Escape closes only the window and the pause page stays active.
        Run("click PauseMenu/MainPage/PeakPresetsButton", "key Escape");
        Assert.False(IsOpen);
        Assert.True(page.gameObject.activeSelf);
    }

    [Fact]
    public void PassportGetsOnePresetsButtonUnderNameTextElseButtonsElseUiObject()
    {
        var pm = PassportManager.instance;
        Run("passport", "passport", "passport");
        Assert.Single(pm.uiObject.transform.Find("Page").Cast<Transform>(), t => t.name == "PeakPresetsPassportButton");
        Run("click Passport/PassportUI/Page/PeakPresetsPassportButton");
        Assert.True(IsOpen);
        Run("click Passport/PassportUI/Page/PeakPresetsPassportButton");
        Assert.False(IsOpen);

        // Calling Initialize or ToggleOpen again places the button under Buttons once nameText is
        // null, and directly under uiObject once buttons is null too.
        pm.nameText = null;
        pm.Initialize();
        Assert.NotNull(pm.uiObject.transform.Find("Buttons/PeakPresetsPassportButton"));
        pm.buttons = null;
        pm.ToggleOpen();
        Assert.NotNull(pm.uiObject.transform.Find("PeakPresetsPassportButton"));
    }

    [Fact]
    public void LanguageSwitchRelabelsTheWindowAndBothButtons()
    {
        string[] labels = { "PeakPresets_Canvas/Panel/Title", "PeakPresets_Canvas/Panel/BackButton", Grid + "Slot_0/Name", Grid + "Slot_0/SaveBtn",
            Grid + "Slot_0/LoadBtn", "PauseMenu/MainPage/PeakPresetsButton", "Passport/PassportUI/Page/PeakPresetsPassportButton" };
        // The pause menu, passport and window are all opened, and slot 0 is saved, before the
        // language changes.
        Run("key Escape", "passport", "key F6", $"click {Grid}Slot_0/SaveBtn", "lang Ukrainian");
        Assert.Equal(new[] { "ПРЕСЕТИ", "Назад", "Пресет 1", "Сейв", "Луд", "ПРЕСЕТИ", "Пресети" }, labels.Select(Text));
        Run("lang English");
        Assert.Equal(new[] { "PRESETS", "Back", "Preset 1", "Save", "Load", "PRESETS", "Presets" }, labels.Select(Text));
    }
}
