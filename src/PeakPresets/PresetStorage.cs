/*
 * Keeps a fixed set of preset slots in one indented JSON file under the game's persistent data
 * folder, read and written with Unity's JsonUtility.
 */
using System;
using System.IO;
using UnityEngine;

namespace PeakPresets;

[Serializable]
public class PresetSlot
{
    /// <summary>
    /// Marks a slot as filled, since an unused slot also holds all zero indices.
    /// </summary>
    public bool hasData;
    public int skin;
    public int accessory;
    public int eyes;
    public int mouth;
    public int outfit;
    public int hat;
    public int sash;
    public string name = "";
    public string photoBase64 = "";
}

[Serializable]
public class PresetSaveFile
{
    public PresetSlot[] slots;
}

public static class PresetStorage
{
    public const int SlotCount = 20;
    private static string SaveDir =>
        Path.Combine(Application.persistentDataPath, "PeakPresets");
    private static string SaveFilePath =>
        Path.Combine(SaveDir, "presets.json");

    /// <summary>
    /// Returns the file's data only when it parses and holds exactly SlotCount slots; a missing,
    /// unreadable or wrongly sized file yields a fresh empty set instead.
    /// </summary>
    public static PresetSaveFile Load()
    {
        try
        {
            if (File.Exists(SaveFilePath))
            {
                var json = File.ReadAllText(SaveFilePath);
                var data = JsonUtility.FromJson<PresetSaveFile>(json);
                if (data != null && data.slots != null && data.slots.Length == SlotCount)
                    return data;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[PeakPresets] Failed to load presets: " + ex);
        }

        return CreateEmpty();
    }

    /// <summary>
    /// Creates the folder on the first save; a failed write is only logged, and the caller is not
    /// told.
    /// </summary>
    public static void Save(PresetSaveFile data)
    {
        try
        {
            if (!Directory.Exists(SaveDir))
                Directory.CreateDirectory(SaveDir);

            var json = JsonUtility.ToJson(data, true);
            File.WriteAllText(SaveFilePath, json);
        }
        catch (Exception ex)
        {
            Debug.LogError("[PeakPresets] Failed to save presets: " + ex);
        }
    }

    public static PresetSaveFile CreateEmpty()
    {
        // Every slot is constructed, so a new set has no null entries, and each starts with
        // hasData false and empty strings.
        var data = new PresetSaveFile { slots = new PresetSlot[SlotCount] };
        for (int i = 0; i < SlotCount; i++)
            data.slots[i] = new PresetSlot();
        return data;
    }
}
