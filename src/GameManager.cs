using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Process = System.Diagnostics.Process;
using Screen = UnityEngine.Screen;

public class GameManager: MonoBehaviour {
    public static GameManager Instance;

#if UNITY_EDITOR
    public const string BaseDownloadUrl = "https://launcher-server.example/api/DarkLauncher/download/";
    public const string BaseStatusUrl = "https://launcher-server.example/api/DarkLauncher/status/";
#else
    public const string BaseDownloadUrl = "https://launcher-server.example/api/DarkLauncher/download/";
    public const string BaseStatusUrl = "https://launcher-server.example/api/DarkLauncher/status/";
#endif

    public const string BugReportWebhookUrl = "https://discord.com/api/webhooks/YOUR_WEBHOOK_ID/YOUR_WEBHOOK_TOKEN";

    public static bool IsOnline;

    [Header("Debug")]
    public bool offlineMode;
    
    [Header("Settings")]
    public GameDataList gameDataList;
    [Space(10)]
    public Color gameNoNeed;
    public Color gameNeedUpdate;
    public Color gameNeedDownload;
    public Color gameDisabled;
    [Space(10)]
    public Sprite noNeedImage;
    public Sprite needUpdateImage;
    public Sprite needDownloadImage;
    public Sprite disabledImage;
    [Space(10)]
    public Gradient progressColor;
    public TMP_Text pingConnectionTest;
    public TMP_Text profilConnexionText;
    public TMP_Text friendsDownloadText;
    public TMP_Text gamesDataDownloadText;
    public TMP_Text gamesPicturesDownloadText;

    [Header("References")]
    public Transform gameCategoryContainer;
    public GameObject gameCategoryPrefab;
    public GameObject gamePrefab;
    public Transform categoryButtonContainer;
    public GameObject categoryButtonPrefab;
    public GameObject emptyFillerPrefab;
    [Space(10)]
    public ScrollRect scrollRect;
    [Space(10)]
    public GameObject updateCategory;
    public Button        updateButton;
    [Space(10)]
    public ButtonAnim[] profileHeaders;
    [Space(10)]
    public float        downloadProgressUpdateRate;
    public GameObject downloadDataPrefab;
    public Transform    downloadDataContainer;
    public Button       downloadButton;
    public Slider       downloadSumSlider;
    public  float       lerpSpeed;
    [HideInInspector]
    public  float       targetValue;
    public  Animator    downloadDropdownAnim;
    private bool        isDownloadDropdownOpen;

    //Privates
    //One-time generated
    private readonly List<GameLink>      gameLinkList                   = new();
    private readonly List<string>        gameCategories         = new();
    private readonly List<CategoryLink>  gameCategoryLinksContainers       = new();
    private readonly List<ButtonAnim>    categoryButtonAnims    = new();
    //Animations
    private static readonly int IsOpen = Animator.StringToHash("isOpen");
    public AnimationCurve      scrollEasingCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    private                 bool       isScrolling;
    //Privates vars
    private int remainingGamesToProcess;
    private int totalGamesToProcess;

    //Functions
    //Unity events
    void Awake() {
        Instance = this;
    }

    void Start() {
        Screen.fullScreenMode = FullScreenMode.Windowed;
        updateButton.onClick.AddListener(() => GoToGameCategory(updateCategory));
        SettingsManager.Instance.SubscribeToSettingChange("aestheticEnabled", OnAestheticEnabledChanged);
        SetProgressText(pingConnectionTest, 0, 1, "ping au serveur");
        if(offlineMode)
        {
            OnPingFinished(false);
        }
        else
        {
            StartCoroutine(AccountManager.PingServer(OnPingFinished));
        }
    }

    private void OnPingFinished(bool success) {
        IsOnline = success;
        if (success) {
            SetProgressText(pingConnectionTest, 1, 1, "ping au serveur");
            SetProgressText(gamesDataDownloadText, 0, 1, "données des jeux");
            LoginManager.Instance.OnPingFinished();
            if(Debug.isDebugBuild)
            {
                Debug.Log("Mode Development Build détecté.");
                Download.DownloadInstantData("darklauncher", "games_data preview.json",
                OnGameDataDownloadComplete);
            }
            else
            {
                Debug.Log("Mode Build normal détecté.");
                Download.DownloadInstantData("darklauncher", "games_data.json",
                OnGameDataDownloadComplete);
            }
        }
        else
        {
            SetProgressText(pingConnectionTest, 1, 1, "ping au serveur <b>(échoué)</b>");
            downloadButton.gameObject.SetActive(false);
            foreach (var header in profileHeaders) {
                header.SetInteraction(false);
            }
            var path = Path.Combine(Application.persistentDataPath, "darklauncher");
            if(Debug.isDebugBuild)
            {
                Debug.Log("Mode Development Build détecté.");
                path = Path.Combine(path, "games_data preview.json");
            }
            else
            {
                Debug.Log("Mode Build normal détecté.");
                path = Path.Combine(path, "games_data.json");
            }
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                OnGameDataDownloadComplete(json);
            }
            LoadingScreen.Instance.Hide();
        }
    }

    void Update() {
        downloadSumSlider.value = Mathf.Lerp(downloadSumSlider.value, targetValue, lerpSpeed * Time.deltaTime);
    }

    void OnValidate() {
        Instance = this;
    }

    public void SetProgressText(TMP_Text text, int actual, int max, string description)
    {
        text.text =  $"{actual:00}/{max:00} {description}";
        text.color = progressColor.Evaluate((float)actual / max);
    }

    public void UpdateLauncher() {
        updateCategory.SetActive(false);
        updateButton.gameObject.SetActive(false);
        Download.DownloadGame("darklauncher", "Update DarkLauncher.exe", null, OnUpdateLauncherDownloadComplete);
    }

    private static void OnUpdateLauncherDownloadComplete(string filePath) {
        var path             = Process.GetCurrentProcess().MainModule?.FileName;
        var directoryName    = Path.GetDirectoryName(path);
        var shouldCloseGame = false;
        if (directoryName != null) {
            var parentDirectory = Directory.GetParent(directoryName);
            if (parentDirectory != null) {
                var parentDirectoryPath = parentDirectory.FullName;
                Debug.Log("Le chemin du dossier parent de l'exécutable est : " + parentDirectoryPath);
                shouldCloseGame = Utilities.StartProcessAsAdmin(filePath, $"\"{parentDirectoryPath}\"");
            }
        }

        if (shouldCloseGame) Utilities.Quit();
    }

    public void RefreshView() {
        RefreshVersions();
    }

    public GameLink FindGameLink(GameData gameData) {
        foreach (var gameLink in gameLinkList) {
            if (gameLink.gameData.name == gameData.name) return gameLink;
        }

        return null;
    }

    public GameData FindGameData(string gameName) {
        foreach (var gameData in gameDataList.games) {
            if (gameData.name == gameName) return gameData;
        }

        return null;
    }

    //Others
    private void RefreshVersions() {
        foreach (var gameData in gameDataList.games) {
            var gameLink = FindGameLink(gameData);
            if(!gameData.enabled)
            {
                gameLink.gameState.sprite = disabledImage;
                gameLink.SetGameTitleColor(gameDisabled);
                gameLink.SetGameState(null);
            }
            else
            {
                var state         = Download.IsDownloaded(gameData).Item1;
                gameLink.SetGameState(state);
                switch (state) {
                    case State.NoNeed:
                        gameLink.gameState.sprite = noNeedImage;
                        gameLink.SetGameTitleColor(gameNoNeed);
                        break;
                    case State.NeedUpdate:
                        gameLink.gameState.sprite = needUpdateImage;
                        gameLink.SetGameTitleColor(gameNeedUpdate);
                        break;
                    case State.NeedDownload:
                        gameLink.gameState.sprite = needDownloadImage;
                        gameLink.SetGameTitleColor(gameNeedDownload);
                        break;
                }
            }
        }
    }

    private void OnGameDataDownloadComplete(string data) {
        if(IsOnline) SetProgressText(gamesDataDownloadText, 1, 1, "données des jeux");
        
        var aestheticEnabled = SettingsManager.Instance.GetSettingValue<bool>("aestheticEnabled");
        
        gameDataList = JsonUtility.FromJson<GameDataList>(data);
        foreach (var gameData in gameDataList.games) {
            if (gameCategories.Contains(gameData.category)) {
                continue;
            }

            gameCategories.Add(gameData.category);
            var categoryContainer = Instantiate(gameCategoryPrefab, gameCategoryContainer).transform;
            categoryContainer.name = gameData.category;
            var categoryLink = categoryContainer.GetComponent<CategoryLink>();
            categoryLink.categoryTitle.text = gameData.category;
            foreach (var categoryData in gameDataList.categories) {
                if (categoryData.name != gameData.category) {
                    continue;
                }
                categoryLink.categoryTitle.enableVertexGradient = aestheticEnabled;
                categoryLink.categoryTitle.colorGradient = Utilities.ParseVertexGradient(categoryData.colors);
                break;
            }
            gameCategoryLinksContainers.Add(categoryLink);
            
            var categoryButton = Instantiate(categoryButtonPrefab, categoryButtonContainer).transform;
            categoryButton.name = gameData.category;
            var categoryButtonAnim = categoryButton.GetComponent<ButtonAnim>();
            categoryButtonAnim.text.text = gameData.category[0].ToString();
            foreach (var categoryData in gameDataList.categories) {
                if (categoryData.name != gameData.category) {
                    continue;
                }
                categoryButtonAnim.text.enableVertexGradient = aestheticEnabled;
                categoryButtonAnim.text.colorGradient        = Utilities.ParseVertexGradient(categoryData.colors);
                break;
            }
            
            categoryButtonAnim.button.onClick.AddListener(() => GoToGameCategory(categoryContainer.gameObject));
            categoryButtonAnims.Add(categoryButtonAnim);
        }

        remainingGamesToProcess = gameDataList.games.Length * 2;
        totalGamesToProcess = remainingGamesToProcess;
        if(IsOnline) SetProgressText(gamesPicturesDownloadText, 0, totalGamesToProcess, "images des jeux");
        foreach (var game in gameDataList.games) {
            //Prefab Configuration
            var categoryLink = gameCategoryLinksContainers.FirstOrDefault(newContainer =>
                newContainer.name == game.category);
            var gameContainer = categoryLink.gameContainer;
            var newGameGo     = Instantiate(gamePrefab, gameContainer);
            var newGameLink         = newGameGo.GetComponent<GameLink>();
            newGameLink.gameData = game;
            newGameLink.SetGameTitleText(game.display_name);
            newGameLink.gameDescription.text = game.description;
            newGameLink.gameUpdate.gameObject.SetActive(IsOnline);
            newGameLink.gameDownload.gameObject.SetActive(IsOnline);
            if(!game.enabled)
            {
                newGameLink.gameState.sprite = disabledImage;
                newGameLink.gameState.color  = gameDisabled;
                newGameLink.SetGameTitleColor(gameDisabled);
                newGameLink.SetGameState(null);
            }
            else
            {
                var gameStateData = Download.IsDownloaded(game);
                newGameLink.SetGameState(gameStateData.Item1);
                switch (gameStateData.Item1) {
                    case State.NoNeed:
                        newGameLink.gameState.sprite = noNeedImage;
                        newGameLink.SetGameTitleColor(gameNoNeed);
                        break;
                    case State.NeedUpdate:
                        newGameLink.gameState.sprite = needUpdateImage;
                        newGameLink.SetGameTitleColor(gameNeedUpdate);
                        break;
                    case State.NeedDownload:
                        newGameLink.gameState.sprite = needDownloadImage;
                        newGameLink.SetGameTitleColor(gameNeedDownload);
                        break;
                }
            }

            gameLinkList.Add(newGameLink);
            //Download
            Download.DownloadInstantData(game.name, $"{game.name}.png", OnGameImageDownloadComplete);
            Download.DownloadInstantData(game.name, $"{game.name} big.png", OnGameBigImageDownloadComplete);
        }
    }

    private void OnGameImageDownloadComplete(string filePath) {
        var fileName = Path.GetFileNameWithoutExtension(filePath);
        foreach (var gameLink in gameLinkList.Where(gameLink => gameLink.gameData.name == fileName)) {
            Utilities.LoadImage(filePath, gameLink.gameImage);
        }

        remainingGamesToProcess--;
        if(IsOnline) SetProgressText(gamesPicturesDownloadText, totalGamesToProcess-remainingGamesToProcess, totalGamesToProcess, "images des jeux");
        if (remainingGamesToProcess > 0) return;
        var needUpdate = !Download.IsLauncherUpToDate();
        updateCategory.SetActive(needUpdate);
        updateButton.gameObject.SetActive(needUpdate);
        CreateEmptyFiller();
        LoadingScreen.Instance.Hide();
    }

    private void OnGameBigImageDownloadComplete(string filePath) {
        var fileName = string.Join(" ", Path.GetFileNameWithoutExtension(filePath).Split(" ").SkipLast(1));
        foreach (var gameLink in gameLinkList.Where(gameLink => gameLink.gameData.name == fileName)) {
            gameLink.SetBackgroundImage(filePath);
        }

        remainingGamesToProcess--;
        if(IsOnline) SetProgressText(gamesPicturesDownloadText, totalGamesToProcess-remainingGamesToProcess, totalGamesToProcess, "images des jeux");
        if (remainingGamesToProcess > 0) return;
        var needUpdate = !Download.IsLauncherUpToDate();
        updateCategory.SetActive(needUpdate);
        updateButton.gameObject.SetActive(needUpdate);
        CreateEmptyFiller();
        LoadingScreen.Instance.Hide();
    }

    private void CreateEmptyFiller() {
        Canvas.ForceUpdateCanvases();
        var emptyFiller = Instantiate(emptyFillerPrefab, gameCategoryContainer).transform;
        var rectTransform = emptyFiller.GetComponentInChildren<Image>().GetComponent<RectTransform>();
        var fillerSize = scrollRect.GetComponent<RectTransform>().rect.height - gameCategoryLinksContainers[^1].GetComponent<RectTransform>().rect.height  - gameCategoryContainer.GetComponent<VerticalLayoutGroup>().spacing;
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, fillerSize);
    }

    private void GoToGameCategory(GameObject categoryContainer) {
        if (isScrolling) return;
        Canvas.ForceUpdateCanvases();
        var contentRect           = scrollRect.content;
        var targetSectionRect     = categoryContainer.GetComponent<RectTransform>();
        var targetPositionY = -targetSectionRect.localPosition.y - targetSectionRect.rect.height / 2f;
        StartCoroutine(SmoothScrollToPosition(contentRect, targetPositionY));
    }

    private IEnumerator SmoothScrollToPosition(RectTransform contentRect, float targetPositionY) {
        isScrolling         = true;
        var elapsedTime     = 0f;
        var startY          = contentRect.anchoredPosition.y;
        while (elapsedTime < 1f) {
            elapsedTime += Time.deltaTime;
            var easedT = scrollEasingCurve.Evaluate(elapsedTime);
            var newY = Mathf.Lerp(startY, targetPositionY, easedT);
            contentRect.anchoredPosition = new Vector2(contentRect.anchoredPosition.x, newY);
            yield return null;
        }

        contentRect.anchoredPosition = new Vector2(contentRect.anchoredPosition.x, targetPositionY); //Just in case

        isScrolling = false;
    }
    
    public void SwitchDownloadDropdown() {
        isDownloadDropdownOpen = !isDownloadDropdownOpen;
        downloadDropdownAnim.SetBool(IsOpen, isDownloadDropdownOpen);
    }
    
    public void SetDownloadDropdown(bool value) {
        isDownloadDropdownOpen = value;
        downloadDropdownAnim.SetBool(IsOpen, isDownloadDropdownOpen);
    }
    
    private void OnAestheticEnabledChanged(object value)
    {
        foreach (var categoryButtonAnim in categoryButtonAnims) {
            categoryButtonAnim.text.enableVertexGradient = (bool)value;
        }
        foreach (var gameCategory in gameCategoryLinksContainers) {
            gameCategory.categoryTitle.enableVertexGradient = (bool)value;
        }
    }

    public static void Quit() {
        Utilities.Quit();
    }
    
}
