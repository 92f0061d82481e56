/*
 * Shows a queue of game prompts one at a time, asking whether to play, update or download each
 * named game. Names are appended to gamesPopups, and the head of the list is displayed only after
 * StartShowingPopup has activated the queue and while no popup is visible. Each button action
 * hands the game to its GameManager link and calls NextPopup. NextPopup drops the head, plays the
 * hide animation and shows the next entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PopupManager : MonoBehaviour
{
    //
    // Fields
    // -------------------------------------------------------------------------
    private static readonly int Show = Animator.StringToHash("show");
    private static readonly int Hide = Animator.StringToHash("hide");
    
    [Space(10)]
    public List<string> gamesPopups;
    
    [Header("References")]
    public Image gameIconImage;
    public TMP_Text gameNameText;
    public TMP_Text popupDescriptionText;
    public Button playButton;
    public Button updateButton;
    public Button downloadButton;
    
    [Space(10)]
    public Animator anim;
    
    private GameData actualGameData;
    /// <summary>
    /// Stays false until StartShowingPopup is called, so names added earlier wait in the queue.
    /// </summary>
    private bool activated = false;
    private bool isShowingPopup;
    
    
    //
    // Main Methods
    // -------------------------------------------------------------------------
    public void AddPopup(string gameName)
    {
        gamesPopups.Add(gameName);
        ShowPopup();
    }


    public void StartShowingPopup()
    {
        if (activated)
            return;

        activated = true;
        
        ShowPopup();
    }

    private void ShowPopup()
    {
        if (gamesPopups.Count <= 0 || isShowingPopup || !activated)
            return;
        
        var gameName = gamesPopups[0];
        var gameData = GameManager.Instance.FindGameData(gameName);

        // A game that is still downloading stays at the head, unshown, until ShowPopup runs again.
        if (Download.IsDownloading(gameData))
            return;
        
        Debug.Log("Popup.");
        Utilities.FocusUnityWindow();
        isShowingPopup = true;
        
        anim.SetTrigger(Show);
        actualGameData = gameData;

        // Load the game icon
        var path = Path.Combine(Application.persistentDataPath, gameData.name, gameData.name + ".png");
        Utilities.LoadImage(path, gameIconImage);

        gameNameText.text = gameData.display_name;
        (var state, _, _) = Download.IsDownloaded(gameData);
        // Any state other than NoNeed and NeedUpdate, NeedDownload included, is worded as a
        // download.
        var textAction = state switch
        {
            State.NoNeed => "jouer au",
            State.NeedUpdate => "mettre à jour le",
            _ => "télécharger le"
        };
        popupDescriptionText.text = $"Voulez-vous vraiment {textAction} jeu ?";

        // Online, NoNeed shows play, NeedUpdate shows update and NeedDownload shows download.
        // Offline, an outdated game can still be played, while a missing one gets none of the
        // three buttons.
        playButton.gameObject.SetActive(state == State.NoNeed || (state == State.NeedUpdate && !GameManager.IsOnline));
        updateButton.gameObject.SetActive(state == State.NeedUpdate && GameManager.IsOnline);
        downloadButton.gameObject.SetActive(state == State.NeedDownload && GameManager.IsOnline);
    }
    
    
    private void NextPopup()
    {
        // The head is removed before the hide trigger, so the next ShowPopup reads the following
        // name.
        gamesPopups.RemoveAt(0);

        anim.SetTrigger(Hide);
        isShowingPopup = false;
        
        if (gamesPopups.Count <= 0)
        {
            return;
        }
        
        ShowPopup();
    }



    public void PlayGame()
    {
        GameManager.Instance.FindGameLink(actualGameData).PlayGame();
        NextPopup();
    }

    public void UpdateGame()
    {
        GameManager.Instance.FindGameLink(actualGameData).UpdateGame();
        NextPopup();
    }

    public void DownloadGame()
    {
        GameManager.Instance.FindGameLink(actualGameData).DownloadGame();
        NextPopup();
    }

    public void CancelGame()
    {
        NextPopup();
    }
}
