using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Represents a game link in the game browser.
/// </summary>
public class GameLink : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// The texts displaying the game's title.
    /// </summary>
    [Space(10)]
    public TMP_Text[] gameTitles;

    /// <summary>
    /// The text displaying the game's description.
    /// </summary>
    public TMP_Text gameDescription;

    /// <summary>
    /// The small version of the game image.
    /// </summary>
    [Space(10)]
    public Image gameImage;

    /// <summary>
    /// The big version of the game image.
    /// </summary>
    public Image gameBigImage;

    /// <summary>
    /// The image indicating the game state.
    /// </summary>
    public Image gameState;

    /// <summary>
    /// The button to play the game.
    /// </summary>
    [Space(10)]
    public Button gamePlay;

    /// <summary>
    /// The button to delete the game.
    /// </summary>
    public Button gameDelete;

    /// <summary>
    /// The button to open the game folder.
    /// </summary>
    public Button gameFolder;

    /// <summary>
    /// The button to download the game.
    /// </summary>
    public Button gameDownload;

    /// <summary>
    /// The button to update the game.
    /// </summary>
    public Button gameUpdate;

    /// <summary>
    /// The button to indicate that the game is downloading.
    /// </summary>
    public Button gameDownloading;

    /// <summary>
    /// The GameData Object
    /// </summary>
    [HideInInspector]
    public GameData gameData;

    private Animator anim;
    /// <summary>
    /// Hashed once so each pointer event skips the string lookup.
    /// </summary>
    private static readonly int IsOver = Animator.StringToHash("isOver");

    private void Start()
    {
        anim = GetComponent<Animator>();
    }

    #region Settings

    /// <summary>
    /// Sets the game title text.
    /// </summary>
    /// <param name="title">The new game title.</param>
    public void SetGameTitleText(string title)
    {
        foreach (TMP_Text gameTitle in gameTitles)
        {
            gameTitle.text = title;
        }
    }

    /// <summary>
    /// Sets the game title color.
    /// </summary>
    /// <param name="color">The new game title color.</param>
    public void SetGameTitleColor(Color color)
    {
        foreach (TMP_Text gameTitle in gameTitles)
        {
            gameTitle.color = color;
        }
    }

    /// <summary>
    /// Sets the game state and updates the UI accordingly.
    /// </summary>
    /// <param name="state">The new game state.</param>
    public void SetGameState(State? state)
    {
        // While this game downloads, every action button hides and only the downloading indicator
        // shows. A null state matches no case, so it hides all actions.
        bool isDownloading = Download.IsDownloading(gameData);

        // Play shows for a current install, or for an outdated one while offline, because the
        // update cannot run then and the old copy is still playable.
        gamePlay.gameObject.SetActive((state == State.NoNeed && !isDownloading) || (state == State.NeedUpdate && !isDownloading && !GameManager.IsOnline));
        // Delete and folder show for any installed copy, current or outdated, unless a download is
        // running.
        gameDelete.gameObject.SetActive((state == State.NoNeed || state == State.NeedUpdate) && !isDownloading);
        gameFolder.gameObject.SetActive((state == State.NoNeed || state == State.NeedUpdate) && !isDownloading);
        // Download and update need a connection.
        gameDownload.gameObject.SetActive(state == State.NeedDownload && !isDownloading && GameManager.IsOnline);
        gameUpdate.gameObject.SetActive(state == State.NeedUpdate && !isDownloading && GameManager.IsOnline);
        gameDownloading.gameObject.SetActive(isDownloading);
    }

    /// <summary>
    /// Sets the game background image.
    /// </summary>
    /// <param name="filePath">The relative file path to the new game background image.</param>
    public void SetBackgroundImage(string filePath)
    {
        Sprite sprite = Utilities.GetSprite(filePath);
        gameBigImage.sprite = sprite;

        UpdateBackgroundImage(sprite);
    }

    /// <summary>
    /// Scales the big image to cover this entry's rect while keeping the sprite's aspect,
    /// overflowing on one axis. For a 400x200 rect and an 800x800 sprite the ratios are 2 and 4, so
    /// the scale is 400/800 and the size becomes 400x400.
    /// </summary>
    private void UpdateBackgroundImage(Sprite sprite)
    {
        Vector2 imageSize = GetComponent<RectTransform>().rect.size;
        float widthRatio = sprite.rect.width / imageSize.x;
        float heightRatio = sprite.rect.height / imageSize.y;

        if (widthRatio <= heightRatio)
        {
            float resizeRatio = imageSize.x / sprite.rect.width;
            float newHeight = sprite.rect.height * resizeRatio;
            gameBigImage.rectTransform.sizeDelta = new Vector2(imageSize.x, newHeight);
        }
        else
        {
            float resizeRatio = imageSize.y / sprite.rect.height;
            float newWidth = sprite.rect.width * resizeRatio;
            gameBigImage.rectTransform.sizeDelta = new Vector2(newWidth, imageSize.y);
        }

        gameBigImage.rectTransform.anchoredPosition = Vector2.zero;
    }
    #endregion Settings

    #region Game Actions

    /// <summary>
    /// Plays the game.
    /// </summary>
    public void PlayGame()
    {
        // Start game
        string filePath = Path.Combine(Application.persistentDataPath, gameData.name, gameData.name + " " + gameData.version.ToLower());
        // The executable path is the game folder, named from the name and lowercased version,
        // followed by each exe_path segment in order.
        foreach (string p in gameData.exe_path)
        {
            filePath = Path.Combine(filePath, p);
        }
        bool ok = Utilities.StartProcessAsAdmin(filePath, "");
        // If the launch fails, the launcher stays open and visible.
        if (!ok)
        {
            return;
        }
        
        // Check setting
        var setting = SettingsManager.Instance.GetSettingValue<int>("afterGameStart");
        // A setting of 0 quits; any other value minimizes.
        if (setting == 0) Application.Quit();
        else Utilities.MinimizeWindow();
    }

    /// <summary>
    /// Updates the game.
    /// </summary>
    public void UpdateGame()
    {
        // Delete outdated game
        DeleteGame();

        // Download game
        Download.DownloadGame(gameData.name, gameData.name + " " + gameData.version.ToLower() + ".zip", gameData, null);
        // The state is re-read against the download status, so while the download runs only the
        // downloading indicator shows.
        SetGameState(State.NoNeed);
    }

    /// <summary>
    /// Downloads the game.
    /// </summary>
    public void DownloadGame()
    {
        // Download game
        Download.DownloadGame(gameData.name, gameData.name + " " + gameData.version.ToLower() + ".zip", gameData, null);
        SetGameState(State.NoNeed);
    }

    /// <summary>
    /// Deletes the game from the game browser.
    /// </summary>
    public void DeleteGame()
    {
        // Delete game
        Download.DeleteGame(gameData.name + " " + gameData.version.ToLower());
        SetGameState(State.NeedDownload);
    }

    /// <summary>
    /// Opens the game folder in the file explorer.
    /// </summary>
    public void OpenGameFolder()
    {
        // Open folder
        Utilities.OpenFolder(gameData.name + " " + gameData.version.ToLower());
    }

    #endregion Game Actions

    #region Events

    /// <summary>
    /// Called when the pointer enters the object.
    /// </summary>
    /// <param name="eventData">The pointer event data.</param>
    public void OnPointerEnter(PointerEventData eventData)
    {
        anim.SetBool(IsOver, true);
    }

    /// <summary>
    /// Called when the pointer exits the object.
    /// </summary>
    /// <param name="eventData">The pointer event data.</param>
    public void OnPointerExit(PointerEventData eventData)
    {
        anim.SetBool(IsOver, false);
    }

    void OnEnable()
    {
        // Nothing to fit until a background sprite has been set.
        if (!gameBigImage.sprite)
            return;

        // Layout sizes can be stale while the entry was inactive, so the canvas is rebuilt before
        // the rect size is read.
        Canvas.ForceUpdateCanvases();
        UpdateBackgroundImage(gameBigImage.sprite);
    }

    #endregion Events
}
