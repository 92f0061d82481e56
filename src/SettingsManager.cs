/*
 * Loads the launcher settings from settings.json in a darklauncher folder under the persistent
 * data path, exposes them by field name, and writes the file again on every change. Lookups and
 * updates use reflection on the public fields of SettingsData, so a setting name must match a
 * field name exactly. After an update is saved, the OnSettingChanged event and then any callbacks
 * registered for that name receive the new value. Awake loads the file, and Start copies the
 * loaded values into the four linked controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SettingsManager : MonoBehaviour
{
    public static SettingsManager Instance;
    
    //
    // Fields
    // -------------------------------------------------------------------------
    public SettingsData settings = new SettingsData();
    public delegate void SettingChangedEventHandler(string settingName, object newValue);
    public event SettingChangedEventHandler OnSettingChanged;
    /// <summary>
    /// Callbacks per setting name, run in subscription order after each update of that name.
    /// </summary>
    private readonly Dictionary<string, List<Action<object>>> settingChangeCallbacks = new Dictionary<string, List<Action<object>>>();
    private string settingsFolderPath;
    
    [Header("References")]
    public Slider gamesPerRowSlider;
    public TMP_Dropdown afterGameStart;
    public Toggle aestheticEnabledToggle;
    public Toggle highResolutionEnabledToggle;
    
    

    //
    // Messages
    // -------------------------------------------------------------------------
    private void Awake()
    {
        Instance = this;
        settingsFolderPath = Path.Combine(Application.persistentDataPath, "darklauncher");
        LoadSettings();
    }

    private void Start()
    {
        gamesPerRowSlider.value = settings.gamesPerRow;
        afterGameStart.value = settings.afterGameStart;
        aestheticEnabledToggle.isOn = settings.aestheticEnabled;
        highResolutionEnabledToggle.isOn = settings.highResolutionEnabled;
    }


    
    //
    // Main Methods
    // -------------------------------------------------------------------------
    private void LoadSettings()
    {
        var filePath = Path.Combine(settingsFolderPath, "settings.json");
        if (File.Exists(filePath))
        {
            var json = File.ReadAllText(filePath);
            settings = JsonUtility.FromJson<SettingsData>(json);
        }
        else
        {
            // With no file yet, defaults are used and written out at once, which also creates the
            // folder.
            settings = new SettingsData();
            SaveSettings();
        }
    }
    
    private void SaveSettings()
    {
        if(!Directory.Exists(settingsFolderPath))
            Directory.CreateDirectory(settingsFolderPath);
        
        var filePath = Path.Combine(settingsFolderPath, "settings.json");
        var json = JsonUtility.ToJson(settings, true);
        File.WriteAllText(filePath, json);
    }
    
    
    /// <summary>
    /// Returns the value of a setting.
    /// </summary>
    /// <param name="settingName">Setting name in the <c>SettingsData</c> class.</param>
    /// <typeparam name="T">Setting type in the <c>SettingsData</c> class.</typeparam>
    public T GetSettingValue<T>(string settingName)
    {
        // GetField finds public instance fields by exact, case-sensitive name, so "GamesPerRow"
        // would not match gamesPerRow.
        var field = typeof(SettingsData).GetField(settingName);
    
        if (field != null)
        {
            var value = field.GetValue(settings);
            // Requesting gamesPerRow as bool fails this test, because the boxed value is an int,
            // so an error is logged and false is returned.
            if (value is T typedValue)
                return typedValue;
            
            Debug.LogError($"Type mismatch for setting '{settingName}'. Expected {typeof(T)}, but got {value.GetType()}.");
            return default(T);
        }
    
        Debug.LogError($"The setting '{settingName}' does not exist.");
        return default(T);
    }
    
    /// <summary>
    /// Update the value of a setting.
    /// </summary>
    /// <param name="settingName">Setting name in the <c>SettingsData</c> class.</param>
    /// <param name="value">New value of the setting.</param>
    /// <typeparam name="T">Setting type in the <c>SettingsData</c> class.</typeparam>
    public void UpdateSettingValue<T>(string settingName, T value)
    {
        FieldInfo field = typeof(SettingsData).GetField(settingName);
        
        if (field != null)
        {
            // FieldInfo.SetValue throws if the runtime type of the value cannot be assigned to the
            // field.
            field.SetValue(settings, value);
            // The file is saved before anyone is notified, so listeners run after the new value is
            // on disk.
            SaveSettings();
            
            // Trigger OnSettingChanged event
            OnSettingChanged?.Invoke(settingName, value);
            
            // Trigger callbacks for this setting
            if (settingChangeCallbacks.TryGetValue(settingName, out var callbacks))
            {
                foreach (var callback in callbacks)
                {
                    callback(value);
                }
            }
        }
        else
        {
            Debug.LogError($"Le paramètre '{settingName}' n'existe pas.");
        }
    }

    /// <summary>
    /// Subscribe to a setting change event.
    /// </summary>
    /// <param name="settingName">Setting name in the <c>SettingsData</c> class.</param>
    /// <param name="callback">Function call whenever the setting is changed.</param>
    public void SubscribeToSettingChange(string settingName, Action<object> callback)
    {
        // Subscribing the same callback twice makes it run twice per change.
        if (!settingChangeCallbacks.ContainsKey(settingName))
        {
            settingChangeCallbacks[settingName] = new List<Action<object>>();
        }
        settingChangeCallbacks[settingName].Add(callback);
    }
}

[Serializable]
public class SettingsData
{
    /// <summary>
    /// Range only bounds editing in the inspector; a value read from JSON is kept as written.
    /// </summary>
    [Range(3, 5)] public int gamesPerRow = 3;
    public int afterGameStart = 1;
    public bool aestheticEnabled = false;
    public bool highResolutionEnabled = false;
}
