// The start's part of the scenes: builds in code the objects that the MainMenu and ErrorMenu scenes
// hold, sets their inspector fields, and wires each button, control and animation event to the
// script method that the scene calls. Prefabs are built as inactive objects.
using System.Collections.Generic;
using PimDeWitte.UnityMainThreadDispatcher;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.U2D;
using UnityEngine.UI;

/// <summary>
/// Builds each scene as a tree of GameObjects through layered helpers. Make creates and sizes an
/// object, and Add puts one component on a fresh object. Text and Button are built on Add, and
/// ButtonAnim and Setting are built on those. MainMenu and ErrorMenu use only these helpers plus
/// direct field assignments.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Program runs this before Player.Run, so the "MainMenu" name it passes to the player already
    /// has its builder here.
    /// </summary>
    public static void Register()
    {
        Player.Scenes["MainMenu"] = MainMenu;
        Player.Scenes["ErrorMenu"] = ErrorMenu;
    }

    /// <summary>
    /// Adds the managers to one "Systems" object first, because the buttons, menus and animator
    /// clips built below are handed those managers' methods and fields. After that come the menus,
    /// the header, the overlays and finally the inactive prefabs.
    /// </summary>
    private static void MainMenu()
    {
        var systems = Make("Systems");
        var gameManager = systems.AddComponent<GameManager>();
        var settingsManager = systems.AddComponent<SettingsManager>();
        var loginManager = systems.AddComponent<LoginManager>();
        var menuManager = systems.AddComponent<MenuManager>();
        var commandLineHandler = systems.AddComponent<CommandLineHandler>();
        var tcpServer = systems.AddComponent<TcpServer>();
        systems.AddComponent<ConsoleToGUI>();
        // Each load of this scene makes a new ErrorData, but its Awake destroys the new one
        // whenever an instance from an earlier load already exists, so the stored error is kept.
        Make("ErrorData").AddComponent<ErrorData>();
        Make("Dispatcher").AddComponent<UnityMainThreadDispatcher>();
        // The out argument writes the canvas's CanvasScaler straight into the menu manager's
        // field.
        var canvas = Canvas(out menuManager.interfaceCanvas);

        // The list starts with zero games and zero categories rather than null.
        gameManager.gameDataList = new GameDataList { games = new GameData[0], categories = new CategoryData[0] };
        // Rgb scales 0–255 channels to 0–1 floats: (90, 200, 110) gives about (0.353, 0.784,
        // 0.431) with alpha 1.
        gameManager.gameNoNeed = Rgb(90, 200, 110);
        gameManager.gameNeedUpdate = Rgb(255, 170, 40);
        gameManager.gameNeedDownload = Rgb(255, 255, 255);
        gameManager.gameDisabled = Rgb(110, 110, 110);
        // Each state image is a blank 32×32 sprite that carries only the given name.
        gameManager.noNeedImage = Sprite("installed");
        gameManager.needUpdateImage = Sprite("needs update");
        gameManager.needDownloadImage = Sprite("needs download");
        gameManager.disabledImage = Sprite("disabled");
        // Two keys, red at 0 and green at 1; the stub's Gradient.Evaluate lerps between them, so
        // 0.5 gives channels (155, 130, 85) out of 255.
        gameManager.progressColor = new Gradient { colorKeys = new[] { new GradientColorKey(Rgb(220, 60, 60), 0), new GradientColorKey(Rgb(90, 200, 110), 1) } };

        // Menus
        var library = Menu("Library", canvas, true);
        var scroll = Add<ScrollRect>("Scroll", library.transform, 1200, 600);
        var categories = Add<VerticalLayoutGroup>("Categories", scroll.transform, 1200, 600);
        categories.spacing = 20;
        // The cast holds because Make sizes every object through a RectTransform; it makes the
        // categories layout the scroll view's content.
        scroll.content = (RectTransform)categories.transform;
        gameManager.scrollRect = scroll;
        gameManager.gameCategoryContainer = categories.transform;
        // The launcher-update banner sits inside the category list but starts inactive, so it is
        // hidden until something activates it.
        gameManager.updateCategory = Make("UpdateCategory", categories.transform, 1200, 160, false);
        Text("Title", gameManager.updateCategory.transform, "Une mise à jour du launcher est disponible");
        ButtonAnim("Update", gameManager.updateCategory.transform, gameManager.UpdateLauncher, "Mettre à jour");

        var profile = Menu("Profile", canvas, false);
        // All four profile views start inactive, so the Profile menu shows none of them until one
        // is switched on.
        loginManager.connectedMenu = Make("Connected", profile.transform, active: false);
        var connected = loginManager.connectedMenu.transform;
        // Kept in a variable because the same text is listed again in usernameDisplays, beside the
        // header's username text.
        var connectedUsername = Text("Username", connected);
        loginManager.friendsContainer = Make("Friends", connected).transform;
        loginManager.friendUsernameInput = Add<TMP_InputField>("FriendName", connected);
        Button("AddFriend", connected, loginManager.AddFriend, "Ajouter");
        Button("Disconnect", connected, loginManager.OnDisconnectButtonPressed, "Se déconnecter");
        loginManager.notConnectedMenu = Make("NotConnected", profile.transform, active: false);
        Button("Login", loginManager.notConnectedMenu.transform, loginManager.OnLoginButtonPressed, "Se connecter");
        Button("Register", loginManager.notConnectedMenu.transform, loginManager.OnRegisterButtonPressed, "Créer un compte");
        loginManager.loginMenu = Make("Login", profile.transform, active: false);
        var login = loginManager.loginMenu.transform;
        loginManager.loginUsernameInput = Add<TMP_InputField>("Username", login);
        loginManager.loginPasswordInput = Add<TMP_InputField>("Password", login);
        loginManager.loginErrorText = Text("Error", login);
        Button("Submit", login, loginManager.OnLoginSubmitButtonPressed, "Valider");
        Button("Back", login, loginManager.OnLoginBackButtonPressed, "Retour");
        loginManager.registerMenu = Make("Register", profile.transform, active: false);
        var register = loginManager.registerMenu.transform;
        loginManager.registerUsernameInput = Add<TMP_InputField>("Username", register);
        loginManager.registerPasswordInput = Add<TMP_InputField>("Password", register);
        loginManager.registerConfirmPasswordInput = Add<TMP_InputField>("Confirm", register);
        loginManager.registerErrorText = Text("Error", register);
        Button("Submit", register, loginManager.OnRegisterSubmitButtonPressed, "Valider");
        Button("Back", register, loginManager.OnRegisterBackButtonPressed, "Retour");
        // Built with no parent and inactive, like the other prefabs here; its Remove button gets
        // no listener because Button skips a null action.
        loginManager.friendPrefab = Make("Friend", null, 300, 30, false);
        Text("Name", loginManager.friendPrefab.transform);
        Button("Remove", loginManager.friendPrefab.transform, null, "Retirer");

        var settings = Menu("Settings", canvas, false);
        // Each Setting call builds a SettingOption keyed by its third argument, with a "Value"
        // text and a "Control" child holding the returned component; this slider is limited to 3
        // to 5.
        settingsManager.gamesPerRowSlider = Setting<Slider>(settings.transform, "GamesPerRow", "gamesPerRow");
        settingsManager.gamesPerRowSlider.minValue = 3;
        settingsManager.gamesPerRowSlider.maxValue = 5;
        settingsManager.afterGameStart = Setting<TMP_Dropdown>(settings.transform, "AfterGameStart", "afterGameStart");
        // The list order fixes each option's index: 0 quits the launcher, 1 minimises it.
        settingsManager.afterGameStart.options = new List<TMP_Dropdown.OptionData> { new("Quitter le launcher"), new("Réduire le launcher") };
        settingsManager.aestheticEnabledToggle = Setting<Toggle>(settings.transform, "Aesthetic", "aestheticEnabled");
        settingsManager.highResolutionEnabledToggle = Setting<Toggle>(settings.transform, "HighResolution", "highResolutionEnabled");
        // Only Library was built active, so it is the menu shown at start.
        menuManager.menus = new[] { library, profile, settings };

        // Header
        var header = Make("Header", canvas, 1280, 80).transform;
        // Each lambda captures its Menu, so the header buttons open that exact object.
        ButtonAnim("LibraryButton", header, () => menuManager.OpenMenu(library), "Bibliothèque");
        gameManager.profileHeaders = new[] { ButtonAnim("ProfileButton", header, () => menuManager.OpenMenu(profile), "Profil") };
        ButtonAnim("SettingsButton", header, () => menuManager.OpenMenu(settings), "Paramètres");
        Button("QuitButton", header, GameManager.Quit, "Quitter");
        gameManager.categoryButtonContainer = Make("CategoryButtons", header).transform;
        // The header's update button starts hidden and gets no listener here.
        gameManager.updateButton = Button("UpdateButton", header, null, "Mise à jour");
        gameManager.updateButton.gameObject.SetActive(false);
        loginManager.usernameDisplays = new[] { connectedUsername, Text("Username", header) };
        // Starts non-interactable, so the download list cannot be toggled from the header at
        // first.
        gameManager.downloadButton = Button("DownloadButton", header, gameManager.SwitchDownloadDropdown, "Téléchargements");
        gameManager.downloadButton.interactable = false;
        // The speed graph is parented to the dropdown's root, beside the total slider and the list
        // panel.
        var dropdown = DownloadDropdown(canvas, out gameManager.downloadDropdownAnim, out gameManager.downloadSumSlider, out gameManager.downloadDataContainer);
        var graph = Add<DownloadSpeedGraph>("SpeedGraph", dropdown, 300, 80);
        graph.spriteShapeController = graph.gameObject.AddComponent<SpriteShapeController>();
        graph.downloadSpeedMax = Text("SpeedMax", graph.transform);
        graph.size = new Vector2(3, 8);
        gameManager.downloadDataPrefab = DownloadPrefab();
        gameManager.downloadProgressUpdateRate = 0.1f;
        gameManager.lerpSpeed = 5;

        // Transition, popup and loading screen
        var transition = Make("Transition", canvas, 1280, 720, false);
        transition.AddComponent<Image>();
        var transitionScreen = transition.AddComponent<TransitionScreen>();
        transitionScreen.menuManager = menuManager;
        menuManager.anim = transition.AddComponent<Animator>();
        // With the stub Animator, setting "show" queues this action for 0.3 s later. For example,
        // set at Time.time 2.0, it runs on the first animator update at or after 2.3, and only
        // then is the menu switched and the transition hidden.
        menuManager.anim.Attach("show", _ =>
        {
            transitionScreen.SwitchMenu();
            transitionScreen.Hide();
        }, 0.3f);

        var popup = Make("Popup", canvas);
        var popupManager = popup.AddComponent<PopupManager>();
        popupManager.gamesPopups = new List<string>();
        popupManager.anim = popup.AddComponent<Animator>();
        // The popup object stays active for its Animator while the panel starts hidden. "show" and
        // "hide" have no length, so each runs on the first animator update from the moment it is
        // set.
        var panel = Make("Panel", popup.transform, 500, 300, false);
        popupManager.anim.Attach("show", _ => panel.SetActive(true));
        popupManager.anim.Attach("hide", _ => panel.SetActive(false));
        popupManager.gameIconImage = Add<Image>("Icon", panel.transform, 64, 64);
        popupManager.gameNameText = Text("Name", panel.transform);
        popupManager.popupDescriptionText = Text("Description", panel.transform);
        popupManager.playButton = Button("Play", panel.transform, popupManager.PlayGame, "Jouer");
        popupManager.updateButton = Button("Update", panel.transform, popupManager.UpdateGame, "Mettre à jour");
        popupManager.downloadButton = Button("Download", panel.transform, popupManager.DownloadGame, "Télécharger");
        Button("Cancel", panel.transform, popupManager.CancelGame, "Annuler");
        // The command-line handler and the TCP server share this one popup manager.
        commandLineHandler.popupManager = popupManager;
        tcpServer.popupManager = popupManager;

        // The five texts below are created under the loading screen, so its progress lines appear
        // on it.
        var loadingScreen = Loading(canvas);
        loadingScreen.popupManager = popupManager;
        var progress = loadingScreen.transform;
        gameManager.pingConnectionTest = Text("Ping", progress);
        gameManager.profilConnexionText = Text("Profile", progress);
        gameManager.friendsDownloadText = Text("Friends", progress);
        gameManager.gamesDataDownloadText = Text("GamesData", progress);
        gameManager.gamesPicturesDownloadText = Text("GamesPictures", progress);

        // Prefabs
        gameManager.gamePrefab = GamePrefab();
        var category = Make("Category", null, 1200, 480, false);
        var categoryLink = category.AddComponent<CategoryLink>();
        categoryLink.categoryTitle = Text("Title", category.transform);
        // Cells of 380×200 match the Game prefab's size, with 20-unit gaps set through
        // GridLayoutUpdater.
        var games = Add<GridLayoutGroup>("Games", category.transform, 1200, 420);
        games.cellSize = new Vector2(380, 200);
        games.gameObject.AddComponent<GridLayoutUpdater>().spaceBetweenCells = new Vector2(20, 20);
        categoryLink.gameContainer = games.transform;
        gameManager.gameCategoryPrefab = category;
        // ButtonAnim builds an active object, so the category button is switched off afterwards
        // like the other prefabs. Its null action adds no listener, and its label is empty.
        gameManager.categoryButtonPrefab = ButtonAnim("CategoryButton", null, null, "").gameObject;
        gameManager.categoryButtonPrefab.SetActive(false);
        // A filler of zero height whose Image child is also 1200×0.
        gameManager.emptyFillerPrefab = Make("Filler", null, 1200, 0, false);
        Add<Image>("Fill", gameManager.emptyFillerPrefab.transform, 1200, 0);
    }

    /// <summary>
    /// Uses the same helpers as MainMenu; its download dropdown is built the same way but gets no
    /// speed graph.
    /// </summary>
    private static void ErrorMenu()
    {
        var errorManager = Make("Systems").AddComponent<ErrorManager>();
        // The scaler is discarded because no field here takes it.
        var canvas = Canvas(out _);
        errorManager.titleErrorText = Text("Title", canvas, "Une erreur est survenue : ");
        errorManager.debugErrorText = Text("Messages", canvas);
        errorManager.updateButton = ButtonAnim("Update", canvas, errorManager.UpdateLauncher, "Mettre à jour");
        Button("Restart", canvas, errorManager.RestartLauncher, "Redémarrer");
        errorManager.downloadButton = Button("DownloadButton", canvas, errorManager.SwitchDownloadDropdown, "Téléchargements");
        errorManager.downloadButton.interactable = false;
        DownloadDropdown(canvas, out errorManager.downloadDropdownAnim, out errorManager.downloadSumSlider, out errorManager.downloadDataContainer);
        errorManager.downloadDataPrefab = DownloadPrefab();
        errorManager.downloadProgressUpdateRate = 0.1f;
        errorManager.lerpSpeed = 5;
        Loading(canvas);
    }

    /// <summary>
    /// A root object of 1280×720 whose scaler's reference resolution is the same size.
    /// </summary>
    private static Transform Canvas(out CanvasScaler scaler)
    {
        var canvas = Make("Canvas", null, 1280, 720);
        canvas.AddComponent<Canvas>();
        scaler = canvas.AddComponent<CanvasScaler>();
        scaler.referenceResolution = new Vector2(1280, 720);
        return canvas.transform;
    }

    /// <summary>The loading screen, whose clips call ShowAnim and HideAnim.</summary>
    private static LoadingScreen Loading(Transform canvas)
    {
        var loading = Make("Loading", canvas, 1280, 720);
        loading.AddComponent<Image>();
        var loadingScreen = loading.AddComponent<LoadingScreen>();
        var anim = loading.AddComponent<Animator>();
        // The stub's StringToHash is case-sensitive, so "Show" here is a different parameter from
        // the transition's "show".
        anim.Attach("Show", _ => loadingScreen.ShowAnim());
        anim.Attach("Hide", _ => loadingScreen.HideAnim());
        return loadingScreen;
    }

    /// <summary>The download dropdown: its isOpen clip shows or hides the list of downloads.</summary>
    private static Transform DownloadDropdown(Transform canvas, out Animator anim, out Slider sum, out Transform container)
    {
        // A 400×300 root; the total slider runs up to 100, and the list panel under it starts
        // hidden.
        var dropdown = Make("DownloadDropdown", canvas, 400, 300);
        anim = dropdown.AddComponent<Animator>();
        sum = Add<Slider>("DownloadSum", dropdown.transform, 400, 10);
        sum.maxValue = 100;
        var list = Make("Panel", dropdown.transform, 400, 300, false);
        // Passing SetActive as the clip means a later SetBool("isOpen", v) shows or hides the
        // panel with that same v.
        anim.Attach("isOpen", list.SetActive);
        container = Make("Downloads", list.transform).transform;
        return dropdown.transform;
    }

    private static GameObject GamePrefab()
    {
        var game = Make("Game", null, 380, 200, false);
        // No clip is attached to this Animator, so with the stub any parameter set on it is only
        // stored.
        game.AddComponent<Animator>();
        var link = game.AddComponent<GameLink>();
        var entry = game.transform;
        link.gameBigImage = Add<Image>("Background", entry, 380, 200);
        // The plain title and the hover title are held together in one array.
        link.gameTitles = new[] { Text("Title", entry), Text("HoverTitle", entry) };
        link.gameDescription = Text("Description", entry);
        link.gameImage = Add<Image>("Icon", entry, 64, 64);
        link.gameState = Add<Image>("State", entry, 24, 24);
        link.gamePlay = Button("Play", entry, link.PlayGame, "Jouer");
        link.gameDelete = Button("Delete", entry, link.DeleteGame, "Supprimer");
        link.gameFolder = Button("Folder", entry, link.OpenGameFolder, "Dossier");
        link.gameDownload = Button("Download", entry, link.DownloadGame, "Télécharger");
        link.gameUpdate = Button("Update", entry, link.UpdateGame, "Mettre à jour");
        // A label-only button with no listener.
        link.gameDownloading = Button("Downloading", entry, null, "Téléchargement…");
        return game;
    }

    private static GameObject DownloadPrefab()
    {
        var download = Make("Download", null, 380, 60, false);
        var link = download.AddComponent<DownloadDataLink>();
        link.lerpSpeed = 5;
        link.downloadGameImage = Add<Image>("Icon", download.transform, 48, 48);
        link.downloadGameName = Text("Name", download.transform);
        link.downloadSlider = Add<Slider>("Progress", download.transform, 300, 10);
        link.downloadSlider.maxValue = 100;
        link.downloadText = Text("Percent", download.transform);
        return download;
    }

    private static Menu Menu(string name, Transform canvas, bool active)
    {
        // The Menu's name field copies the GameObject's name, and every menu is 1200×640.
        var menu = Make(name, canvas, 1200, 640, active).AddComponent<Menu>();
        menu.menuName = name;
        return menu;
    }

    /// <summary>
    /// The new() constraint is there because Add requires it. Returning the control lets the caller
    /// set its range or options.
    /// </summary>
    private static T Setting<T>(Transform menu, string name, string settingName) where T : Component, new()
    {
        var option = Add<SettingOption>(name, menu);
        option.settingName = settingName;
        option.displayText = Text("Value", option.transform);
        return Add<T>("Control", option.transform);
    }

    private static ButtonAnim ButtonAnim(string name, Transform parent, UnityAction onClick, string label)
    {
        // No label is passed to Button, so the button's only Text child is the one made below and
        // kept in anim.text.
        var button = Button(name, parent, onClick);
        button.gameObject.AddComponent<Image>().color = Rgb(40, 40, 48);
        var anim = button.gameObject.AddComponent<ButtonAnim>();
        anim.button = button;
        anim.text = Text("Text", button.transform, label);
        anim.image = Add<Image>("Icon", button.transform, 32, 32);
        // The text lerps between sizes 24 and 30, and the icon between scale 1 and 1.2.
        anim.lerpMinMaxText = new Vector2(24, 30);
        anim.lerpMinMaxImage = new Vector2(1, 1.2f);
        return anim;
    }

    private static Button Button(string name, Transform parent, UnityAction onClick, string label = null)
    {
        // Every plain button is 160×40; a null action adds no listener, and a null label adds no
        // Text child.
        var button = Add<Button>(name, parent, 160, 40);
        if (onClick != null) button.onClick.AddListener(onClick);
        if (label != null) Text("Text", button.transform, label);
        return button;
    }

    private static TMP_Text Text(string name, Transform parent, string text = "")
    {
        // The default text is the empty string, and the object is 0×0.
        var component = Add<TMP_Text>(name, parent);
        component.text = text;
        return component;
    }

    private static T Add<T>(string name, Transform parent, float width = 0, float height = 0) where T : Component, new() =>
        Make(name, parent, width, height).AddComponent<T>();

    /// <summary>
    /// A null parent leaves the object at the root, as the prefabs here are. Width and height
    /// default to 0, and the active state is set last, after parent and size.
    /// </summary>
    private static GameObject Make(string name, Transform parent = null, float width = 0, float height = 0, bool active = true)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent);
        ((RectTransform)gameObject.transform).sizeDelta = new Vector2(width, height);
        gameObject.SetActive(active);
        return gameObject;
    }

    private static Sprite Sprite(string name)
    {
        // The texture is blank; the sprite covers all 32×32 pixels with a centred pivot.
        var sprite = UnityEngine.Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    /// <summary>
    /// Alpha is left to Color's default of 1; for example, (255, 170, 40) becomes (1, 0.667, 0.157,
    /// 1).
    /// </summary>
    private static Color Rgb(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f);
}
