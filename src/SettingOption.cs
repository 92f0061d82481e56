using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Binds the first slider, toggle, input field or dropdown found in its children, in that order, to
/// the named setting.
/// </summary>
public class SettingOption : MonoBehaviour
{
    public string settingName;

    public TMPro.TMP_Text displayText;  // Ce champ est pour afficher la valeur du slider (texte)

    private Slider slider;
    private Toggle toggle;
    private TMPro.TMP_InputField inputField;
    private TMPro.TMP_Dropdown dropdown;

    private void Start()
    {
        // Récupérer uniquement le composant pertinent selon le type de setting
        slider = GetComponentInChildren<Slider>();
        if (slider != null)
        {
            // Whole numbers make the slider send integer steps, matching the int setting.
            slider.wholeNumbers = true;
            // Récupérer la valeur du setting (entier)
            slider.value = GetSettingValue<int>();
            slider.onValueChanged.AddListener(OnSliderValueChanged);

            // Affichage initial de la valeur du slider
            UpdateDisplayText(slider.value);
        }
        else
        {
            toggle = GetComponentInChildren<Toggle>();
            if (toggle != null)
            {
                toggle.isOn = GetSettingValue<bool>();
                toggle.onValueChanged.AddListener(OnToggleValueChanged);
                UpdateDisplayText(toggle.isOn ? "Oui" : "Non");
            }
            else
            {
                inputField = GetComponentInChildren<TMPro.TMP_InputField>();
                if (inputField != null)
                {
                    inputField.text = GetSettingValue<string>();
                    inputField.onValueChanged.AddListener(OnInputFieldValueChanged);
                    UpdateDisplayText(inputField.text);
                }
                else
                {
                    dropdown = GetComponentInChildren<TMPro.TMP_Dropdown>();
                    if (dropdown != null)
                    {
                        dropdown.value = GetSettingValue<int>();
                        dropdown.onValueChanged.AddListener(OnDropdownValueChanged);
                        // Assumes the saved index is valid for the dropdown's options.
                        UpdateDisplayText(dropdown.options[dropdown.value].text);
                    }
                }
            }
        }
    }

    private void OnSliderValueChanged(float value)
    {
        // Rounding guards against float values such as 3.9999 that would otherwise truncate to the
        // wrong integer.
        var roundedValue = Mathf.RoundToInt(value);
        UpdateSettingValue(roundedValue);
        UpdateDisplayText(roundedValue);
    }

    private void OnToggleValueChanged(bool value)
    {
        UpdateSettingValue(value);
        UpdateDisplayText(value ? "Oui" : "Non");
    }

    private void OnInputFieldValueChanged(string value)
    {
        // Every keystroke saves the settings file again.
        UpdateSettingValue(value);
        UpdateDisplayText(value);
    }

    private void OnDropdownValueChanged(int value)
    {
        UpdateSettingValue(value);
        UpdateDisplayText(dropdown.options[value].text);
    }

    
    
    // Met à jour le texte affiché pour la valeur du slider
    private void UpdateDisplayText(object value)
    {
        if (displayText != null)
        {
            displayText.text = value.ToString();
        }
    }

    // Méthode pour récupérer la valeur du setting depuis le SettingsManager
    private T GetSettingValue<T>()
    {
        return SettingsManager.Instance.GetSettingValue<T>(settingName);
    }

    // Méthode pour mettre à jour la valeur du setting dans le SettingsManager
    private void UpdateSettingValue<T>(T value)
    {
        SettingsManager.Instance.UpdateSettingValue(settingName, value);
    }
}
