using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GridLayoutUpdater : MonoBehaviour {
    public  float            cellPerColumn;
    public  bool             highResolutionEnabled;
    public  Vector2          spaceBetweenCells;
    private GridLayoutGroup  gridLayoutGroup;
    private bool             layoutNeedsUpdate; // Variable pour indiquer si le layout doit être mis à jour quand le parent est actif

    private IEnumerator Start() {
        gridLayoutGroup = GetComponent<GridLayoutGroup>();

        // Initialisation avec les valeurs des fichiers de settings
        cellPerColumn = SettingsManager.Instance.GetSettingValue<int>("gamesPerRow");
        highResolutionEnabled = SettingsManager.Instance.GetSettingValue<bool>("highResolutionEnabled");

        // Abonnement aux changements de paramètres
        SettingsManager.Instance.SubscribeToSettingChange("gamesPerRow", OnGamesPerRowChanged);
        SettingsManager.Instance.SubscribeToSettingChange("highResolutionEnabled", OnHighResolutionEnabledChanged);

        // Wait one frame so the RectTransform width is laid out before UpdateLayout reads it.
        yield return null;
        UpdateLayout();
    }

    /// <summary>
    /// Setting changes only set layoutNeedsUpdate, so they take effect the next time this object is
    /// enabled. On the first enable, before Start, the flag is false and nothing runs.
    /// </summary>
    private void OnEnable() {
        // Forcer un calcul du RectTransform quand le GameObject devient actif
        if (!layoutNeedsUpdate) return;
        Canvas.ForceUpdateCanvases();
        UpdateLayout();
        layoutNeedsUpdate = false;
    }

    private void UpdateLayout() {
        // With 4 per row and high resolution on, there are 8 columns. A width of 1000 and x
        // spacing of 10 give (1000 - 70) / 8 = 116.25 per cell.
        var totalColumns = highResolutionEnabled ? cellPerColumn * 2f : cellPerColumn;

        // Mise à jour de l'espacement
        gridLayoutGroup.spacing = spaceBetweenCells;

        // Obtention de la largeur disponible
        var availableWidth = GetComponent<RectTransform>().rect.width;

        // Calcul de l'espacement total
        var totalSpacing = (totalColumns - 1) * spaceBetweenCells.x;

        // Calcul de la largeur des cellules
        var cellWidth = (availableWidth - totalSpacing) / totalColumns;

        // Mise à jour de la taille des cellules
        gridLayoutGroup.cellSize = new Vector2(cellWidth, gridLayoutGroup.cellSize.y);
    }

    /// <summary>
    /// The boxed value must be an int for this cast.
    /// </summary>
    private void OnGamesPerRowChanged(object value) {
        // Mettre à jour la valeur de cellPerColumn
        cellPerColumn = (int)value;

        // Marquer que le layout doit être mis à jour
        layoutNeedsUpdate = true;
    }
    
    private void OnHighResolutionEnabledChanged(object value) {
        highResolutionEnabled = (bool)value;

        layoutNeedsUpdate = true;
    }
}
