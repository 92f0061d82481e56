// One test for each job of the launcher, driven through the scenes that host/ builds.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using static Tests.Launcher;

namespace Tests;

/// <summary>
/// Each test starts a launcher on a fresh home folder and, in most tests, a server. It drives the
/// launcher with text commands such as click, type, set and wait, then asserts on the screen dump
/// or the log output. The dump shows each object as its path, then its component descriptions after
/// "|".
/// </summary>
public class JobTests
{
    /// <summary>
    /// Quoted so that it matches the title as the dump prints it, text "Space Racer", and not some
    /// other text that merely contains the words.
    /// </summary>
    private const string Racer = "\"Space Racer\"";
    /// <summary>
    /// An address on a free port where no server is ever started. Requests to it fail, so a
    /// launcher given it starts offline, as the "ping au serveur (échoué)" assertions show.
    /// </summary>
    private static readonly string Closed = Server.Url(Proc.FreePort());

    [Fact]
    public void StartOnline_ShowsEachCategoryAndGameWithItsState()
    {
        // Four games cover the four states. Racer alpha 1.0 matches the server's version, so it is
        // installed. Blocks beta 2.0 differs from the server's version, so it needs an update.
        // Quest has only a saves folder, so it still needs a download. Arena is never installed
        // and shows as disabled.
        var home = NewHome();
        Install(home, "Racer", "alpha 1.0");
        Install(home, "Blocks", "beta 2.0");
        Directory.CreateDirectory(Data(home, "Quest", "saves"));
        using var server = new Server();
        using var launcher = new Launcher(server.Address, home);
        var screen = launcher.Loaded();

        // Each loading step reports its count in green. The profile step fails because this home
        // holds no saved login; StayLoggedIn_ThenLogOut shows it succeeding once a login is saved.
        foreach (var progress in new[] { "01/01 ping au serveur", "01/01 connexion au profile <b>(échouée)</b>", "01/01 données des jeux", "08/08 images des jeux" })
            Assert.Contains($"\"{progress}\" #5AC86EFF", screen);
        Assert.True(File.Exists(Data(home, "darklauncher", "games_data.json")));
        // The category header's gradient colours come from the catalogue while its own text colour
        // stays white. The gradient is off until the Aesthetic setting turns it on, as Settings_
        // shows.
        Assert.Matches(@"#\d+ Action\n +#\d+ Title \| text ""Action"" #FFFFFFFF size 24 gradient off #FFA000FF #FFE600FF #FF5000FF #FFA000FF", screen);
        Assert.Matches(@"#\d+ Réflexion \| button .*\n +#\d+ Text \| text ""R"" #FFFFFFFF size 24 gradient off #00AAFFFF #00F0C8FF #005AFFFF #00AAFFFF", screen);
        Assert.Equal(2, Regex.Matches(screen, @"#\d+ (Action|Réflexion) \| button").Count);
        Assert.Matches(@"Title \| text ""Space Racer"" #5AC86EFF(.*\n)*.*Description \| text ""Une course entre les astéroïdes.""(.*\n)*.*Icon \| image 64x64(.*\n)*.*State \| image installed", Block(screen, Racer));
        Assert.Contains("Background | image 800x400 #FFFFFFFF size 400x200", Block(screen, Racer));
        Assert.Contains("Background | image 600x600 #FFFFFFFF size 380x380", Block(screen, "\"Blocks\""));
        Assert.Matches("#FFAA28FF(.*\n)*.*State \\| image needs update", Block(screen, "\"Blocks\""));
        Assert.Matches("#FFFFFFFF(.*\n)*.*State \\| image needs download", Block(screen, "\"Quest\""));
        Assert.Matches("#6E6E6EFF(.*\n)*.*State \\| image disabled #6E6E6EFF", Block(screen, "\"Arena\""));
        // Button order is part of the assertion. Only an installed game offers Play, an outdated
        // one offers Update instead, and a disabled game offers nothing.
        Assert.Equal("Play Delete Folder", Buttons(screen, Racer));
        Assert.Equal("Delete Folder Update", Buttons(screen, "\"Blocks\""));
        Assert.Equal("Download", Buttons(screen, "\"Quest\""));
        Assert.Equal("", Buttons(screen, "\"Arena\""));
        // The default server reports the launcher's own version, so no launcher update is offered.
        // LauncherUpdate_ uses "Beta 1.3" to get one.
        Assert.DoesNotContain("UpdateButton", screen);
    }

    [Fact]
    public void StartOffline_ReadsTheCachedCatalogueAndOffersWhatWorksOffline()
    {
        // A first run with no cached catalogue only checks that the ping fails. The real check
        // below then runs on a home seeded with a cached catalogue.
        using (var uncached = new Launcher(Closed, NewHome()))
            Assert.Contains("\"01/01 ping au serveur <b>(échoué)</b>\"", uncached.Loaded());
        var home = NewHome();
        Cache(home);
        Install(home, "Racer", "alpha 1.0");
        Install(home, "Blocks", "beta 2.0");
        using var launcher = new Launcher(Closed, home);
        launcher.Loaded();
        launcher.Send("wait 1");
        var screen = launcher.Screen();

        Assert.StartsWith("== screen MainMenu", screen);
        Assert.Contains("\"01/01 ping au serveur <b>(échoué)</b>\"", screen);
        Assert.Null(Line(screen, "DownloadButton"));
        Assert.Contains("ProfileButton | button (not interactable)", screen);
        // Offline, Blocks offers Play even though its version is outdated, because updating needs
        // the server. Quest, which can only be downloaded, offers nothing.
        Assert.Equal("Play Delete Folder", Buttons(screen, Racer));
        Assert.Equal("Play Delete Folder", Buttons(screen, "\"Blocks\""));
        Assert.Equal("", Buttons(screen, "\"Quest\""));
        // The disabled header's text fades out and its image darkens.
        Assert.Matches(@"image none #000000FF(.*\n)*.*text ""Profil"" #FFFFFF1A", Block(screen, "ProfileButton"));
    }

    [Fact]
    public void DownloadAGame_ShowsItsDownloadThenInstallsIt()
    {
        var home = NewHome();
        using var server = new Server();
        using var launcher = new Launcher(server.Address, home);
        // The 0.05 s wait captures the screen while the download is still running, before it
        // completes and the buttons change back.
        launcher.Send($"click {Id(launcher.Loaded(), "Download", Racer)}", "wait 0.05");
        var screen = launcher.Screen();

        Assert.Contains("DownloadDropdown | animator isOpen=True isDownloading=True", screen);
        Assert.Matches(@"Download\(Clone\)\n.*Icon \| image 64x64.*\n.*Name \| text ""Space Racer"".*\n.*Progress \| slider", screen);
        Assert.Equal("Downloading", Buttons(screen, Racer));
        // The test waits for the buttons to return to the installed set rather than for a fixed
        // time, because the download and extraction take as long as they take.
        screen = launcher.WaitScreen(s => Buttons(s, Racer) == "Play Delete Folder");
        Assert.Contains("State | image installed", Block(screen, Racer));
        Assert.Contains("DownloadDropdown | animator isOpen=False isDownloading=False", screen);
        Assert.True(File.Exists(Data(home, "Racer", "Racer alpha 1.0", "bin", "racer.sh")));
        // After extraction only the unpacked version folder remains, and the downloaded archive is
        // gone.
        Assert.False(File.Exists(Data(home, "Racer", "Racer alpha 1.0.zip")));
    }

    [Fact]
    public void UpdateAGame_ReplacesTheOldVersion()
    {
        var home = NewHome();
        Install(home, "Racer", "alpha 0.9");
        using var server = new Server();
        using var launcher = new Launcher(server.Address, home);
        var screen = launcher.Loaded();
        Assert.Contains("State | image needs update", Block(screen, Racer));

        launcher.Send($"click {Id(screen, "Update", Racer)}");
        screen = launcher.WaitScreen(s => Buttons(s, Racer) == "Play Delete Folder");
        Assert.Contains("State | image installed", Block(screen, Racer));
        // The update removes the old version folder rather than keeping it beside the new one.
        Assert.False(Directory.Exists(Data(home, "Racer", "Racer alpha 0.9")));
        Assert.True(File.Exists(Data(home, "Racer", "Racer alpha 1.0", "bin", "racer.sh")));
    }

    [Fact]
    public void DeleteAGame_RemovesItsVersionsAndKeepsItsIcons()
    {
        var home = NewHome();
        Install(home, "Racer", "alpha 1.0");
        using var server = new Server();
        using var launcher = new Launcher(server.Address, home);
        launcher.Send($"click {Id(launcher.Loaded(), "Delete", Racer)}");

        var screen = launcher.WaitScreen(s => Buttons(s, Racer) == "Download");
        Assert.Contains("State | image needs download", Block(screen, Racer));
        // Deleting removes the version folders and leaves only the two icon files, so the library
        // can still show the game's images.
        Assert.Equal(new[] { "Racer big.png", "Racer.png" }, Directory.GetFileSystemEntries(Data(home, "Racer")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void PlayAGame_WhereTheElevatedStartFails_TheLauncherStaysOpen()
    {
        var home = NewHome();
        Install(home, "Racer", "alpha 1.0");
        Directory.CreateDirectory(Data(home, "darklauncher"));
        // An afterGameStart of 0 is the "Quitter le launcher" choice, as Settings_ reads it back.
        // The test shows that the launcher still stays open when the start itself fails.
        File.WriteAllText(Data(home, "darklauncher", "settings.json"), "{\"afterGameStart\": 0}");
        using var server = new Server();
        using var launcher = new Launcher(server.Address, home);
        launcher.Send($"click {Id(launcher.Loaded(), "Play", Racer)}");

        // .NET on Linux refuses the "runas" verb, so the elevated start fails here.
        launcher.WaitFor("[Warning] Erreur lors du lancement en tant qu'administrateur");
        // The wait is a bounded one, so a launcher that quit after the failed start would make
        // this false.
        Assert.False(launcher.Exits(1));
        Assert.Contains("Play | button", Block(launcher.Screen(), Racer));
    }

    [Fact]
    public void OpenAGameFolder_StartsTheExplorerOnItsVersionFolder()
    {
        var home = NewHome();
        Install(home, "Racer", "alpha 1.0");
        // An empty file is written in the version folder so the explorer's listing shows it. This
        // proves the explorer opened that exact folder.
        File.WriteAllText(Data(home, "Racer", "Racer alpha 1.0", "racer.sh"), "");
        using var server = new Server();
        using var launcher = new Launcher(server.Address, home);
        launcher.Send($"click {Id(launcher.Loaded(), "Folder", Racer)}");

        launcher.WaitFor($"[explorer] {Data(home, "Racer", "Racer alpha 1.0")}/\nracer.sh");
    }

    [Fact]
    public void LogIn_RefusesEmptyFieldsAndWrongCredentials_ThenConnects()
    {
        var home = NewHome();
        using var server = new Server();
        // Only alice's hash code is kept, because the friend request is made on her behalf. Bob
        // exists only to be her friend.
        var hashCode = server.CreateAccount("alice", "secret");
        server.CreateAccount("bob", "pw");
        server.AddFriend("alice", hashCode, "bob");
        using var launcher = new Launcher(server.Address, home);
        launcher.Loaded();

        // The password is left empty on purpose, so the first submit must fail with the
        // empty-fields message before any request is sent.
        launcher.Send("click ProfileButton", "wait 0.5", "click NotConnected/Login", "type Login/Username alice", "click Login/Submit");
        launcher.WaitScreen(s => s.Contains("Error | text \"Please enter both username and password.\""));
        launcher.Send("type Login/Password wrong", "click Login/Submit");
        launcher.WaitScreen(s => s.Contains("Error | text \"Nom d'utilisateur ou mot de passe incorrect\""));
        // A failed login writes no hash code file. The file only appears after the login that
        // succeeds.
        Assert.Empty(Directory.GetFiles(home, "*hash_code*"));
        launcher.Send("type Login/Password secret", "click Login/Submit");

        var screen = launcher.WaitScreen(s => s.Contains("Friend(Clone)"));
        Assert.Null(Line(screen, "Login"));
        Assert.Matches(@"Connected\n.*Username \| text ""alice""(.*\n)*.*Name \| text ""bob""", screen);
        Assert.Contains("Username | text \"alice\"", Block(screen, "QuitButton"));
        Assert.Equal(hashCode, SavedHashCode(home));
    }

    [Fact]
    public void Register_ChecksItsFieldsInOrder_RefusesATakenName_ThenLogsIn()
    {
        using var server = new Server();
        server.CreateAccount("bob", "pw");
        using var launcher = new Launcher(server.Address, NewHome());
        launcher.Loaded();
        // The name is left empty and the passwords differ, so the three checks can be seen one at
        // a time. The name is checked first, then the match, then whether the name is taken on the
        // server.
        launcher.Send("click ProfileButton", "wait 0.5", "click NotConnected/Register", "type Register/Password a", "type Register/Confirm b", "click Register/Submit");

        // An empty name is reported before the mismatched passwords.
        launcher.WaitScreen(s => s.Contains("\"Veuillez entrer un nom d'utilisateur et un mot de passe\""));
        launcher.Send("type Register/Username bob", "click Register/Submit");
        launcher.WaitScreen(s => s.Contains("\"Les deux mots de passe ne correspondent pas\""));
        // With the passwords matching and the name "bob", only the server's check remains. It
        // rejects the name because the account was created above.
        launcher.Send("type Register/Confirm a", "click Register/Submit");
        launcher.WaitScreen(s => s.Contains("\"Un compte utilise déjà ce pseudo\""));
        launcher.Send("type Register/Username carol", "click Register/Submit");

        var screen = launcher.WaitScreen(s => s.Contains("Connected\n"));
        Assert.Matches(@"Connected\n.*Username \| text ""carol""", screen);
    }

    [Fact]
    public void StayLoggedIn_ThenLogOut()
    {
        var home = NewHome();
        using var server = new Server();
        var hashCode = server.CreateAccount("alice", "secret");
        server.CreateAccount("bob", "pw");
        server.AddFriend("alice", hashCode, "bob");
        // This first launcher logs in and is disposed. Only the saved hash code carries the login
        // over to the second start.
        using (var first = new Launcher(server.Address, home)) first.LogIn("alice", "secret");

        using var launcher = new Launcher(server.Address, home);
        var screen = launcher.Loaded();
        // The profile step now reads "profil" without the failure mark, and the friends are
        // fetched during loading.
        Assert.Contains("\"01/01 connexion au profil\"", screen);
        Assert.Contains("Friends | text \"01/01 récupération des amis\"", screen);
        Assert.Contains("Username | text \"alice\"", Block(screen, "QuitButton"));
        launcher.Send("click ProfileButton", "wait 0.5");
        screen = launcher.WaitScreen(s => s.Contains("Connected\n"));
        Assert.Matches(@"Friend\(Clone\)\n.*Name \| text ""bob"".*\n.*Remove \| button", screen);
        launcher.Send("click Disconnect");

        screen = launcher.WaitScreen(s => s.Contains("NotConnected\n"));
        Assert.Null(Line(screen, "Connected"));
        Assert.Contains("Username | text \"<i>Non connecté</i>\"", Block(screen, "QuitButton"));
        // Logging out leaves the saved hash code empty, so the next start would connect as no one.
        Assert.Equal("", SavedHashCode(home));
    }

    [Fact]
    public void Friends_AreReloadedAfterEachAddAndRemove()
    {
        var home = NewHome();
        using var server = new Server();
        server.CreateAccount("alice", "secret");
        server.CreateAccount("bob", "pw");
        using var launcher = new Launcher(server.Address, home);
        launcher.LogIn("alice", "secret");

        launcher.Send("type FriendName bob", "click AddFriend");
        var screen = launcher.WaitScreen(s => s.Contains("Friend(Clone)"));
        Assert.Matches(@"Friend\(Clone\)\n.*Name \| text ""bob"".*\n.*Remove \| button", screen);
        // The server's friends API is queried directly, so this checks what was stored and not
        // only what the screen shows.
        Assert.Contains("[\"bob\"]", server.Send(HttpMethod.Get, "/api/Friends/get/alice", ""));
        launcher.Send("click Friend(Clone)/Remove");
        launcher.WaitScreen(s => !s.Contains("Friend(Clone)"));
        Assert.Contains("[]", server.Send(HttpMethod.Get, "/api/Friends/get/alice", ""));
    }

    [Fact]
    public void Settings_AreSavedAndAppliedAndReadBackAtTheNextStart()
    {
        var home = NewHome();
        using var server = new Server();
        using (var launcher = new Launcher(server.Address, home))
        {
            launcher.Loaded();
            launcher.Send("click SettingsButton", "wait 0.5", "set GamesPerRow/Control 4", "set AfterGameStart/Control 0", "set Aesthetic/Control true",
                "set HighResolution/Control true", "click LibraryButton", "wait 0.5");
            var screen = launcher.WaitScreen(s => s.Contains("Library\n"));
            Assert.Contains("Canvas | reference 2560x720", screen);
            Assert.Contains("grid cell 132.5x200", screen);
            Assert.Contains("text \"Action\" #FFFFFFFF size 24 gradient on", screen);
            Assert.Contains("text \"A\" #FFFFFFFF size 24 gradient on", screen);
        }
        // The file is read after the first launcher is disposed. The second launcher then checks
        // that the same values are applied and shown again at start.
        var settings = JObject.Parse(File.ReadAllText(Data(home, "darklauncher", "settings.json")));
        Assert.Equal("4 0 True True", $"{settings["gamesPerRow"]} {settings["afterGameStart"]} {settings["aestheticEnabled"]} {settings["highResolutionEnabled"]}");

        using var again = new Launcher(server.Address, home);
        var shown = again.Loaded();
        Assert.Contains("grid cell 132.5x200", shown);
        again.Send("click SettingsButton", "wait 0.5");
        shown = again.WaitScreen(s => s.Contains("Settings\n"));
        // The patterns follow the settings panel's order: slider, dropdown, then the two toggles.
        Assert.Matches(@"slider 4\n(.*\n)*.*dropdown 0 ""Quitter le launcher""\n(.*\n)*.*toggle on\n(.*\n)*.*toggle on", shown);
    }

    [Fact]
    public void Menus_SwitchBehindTheTransition_AndQuitEnds()
    {
        using var server = new Server();
        using var launcher = new Launcher(server.Address, NewHome());
        launcher.Loaded();
        launcher.Send("click ProfileButton");
        // The Transition overlay is checked straight after the click, before the switch. Once the
        // Profile menu is up, the overlay and the other two menus are gone.
        Assert.Contains("Transition | image none #FFFFFFFF size 1280x720 | animator show", launcher.Screen());

        var screen = launcher.WaitScreen(s => s.Contains("Profile\n"));
        Assert.Null(Line(screen, "Library"));
        Assert.Null(Line(screen, "Settings"));
        Assert.Null(Line(screen, "Transition"));
        launcher.Send("click QuitButton");
        Assert.True(launcher.Exits());
    }

    [Fact]
    public void LaunchRequests_ShowOnePopupAtATime_AfterLoading()
    {
        using var server = new Server();
        using var launcher = new Launcher(server.Address, NewHome(), "darklauncher://start/Quest");
        // In the dump, an indented "#" line after "Popup | animator" means the popup has a child.
        // Its absence, with the next line back at the sibling's indent, means no popup is shown.
        var screen = launcher.WaitScreen(s => s.Contains("Popup | animator\n    #"));
        Assert.Matches(@"Icon \| image 64x64.*\n.*Name \| text ""Quest"".*\n.*Description \| text ""Voulez-vous vraiment télécharger le jeu \?""", screen);
        Assert.Equal("Download Cancel", Buttons(screen, "Description | text \"Voulez"));

        // These requests arrive through the TCP channel while the Quest popup is open.
        // "stop/Racer" is rejected as an unknown format, and Racer's popup is queued.
        Tcp("start/Racer");
        Tcp("stop/Racer");
        launcher.WaitFor("[Warning] Message reçu dans un format inattendu : stop/Racer");
        launcher.WaitFor("Ajout d'un popup pour le jeu : Racer");
        // After the wait Quest is still shown, so the queued Racer popup appears only once Quest's
        // popup is cancelled.
        launcher.Send("wait 0.3");
        Assert.Contains("Name | text \"Quest\"", launcher.Screen());
        launcher.Send($"click {Id(screen, "Cancel")}");
        screen = launcher.WaitScreen(s => s.Contains("Name | text \"Space Racer\""));
        Assert.Equal("Download Cancel", Buttons(screen, "Description | text \"Voulez"));
        launcher.Send($"click {Id(screen, "Cancel")}");
        launcher.WaitScreen(s => s.Contains("Popup | animator\n  #"));
    }

    [Fact]
    public void LauncherUpdate_IsOfferedWhenTheServerHasAnotherVersion()
    {
        var home = NewHome();
        // "Beta 1.3" differs from the launcher's own version, so both the update button and the
        // update category appear.
        using var server = new Server("Beta 1.3");
        using var launcher = new Launcher(server.Address, home);
        var screen = launcher.Loaded();
        Assert.NotNull(Line(screen, "UpdateButton"));
        launcher.Send($"click {Id(screen, "Update", "UpdateCategory")}");

        launcher.WaitFor("[Warning] Erreur lors du lancement en tant qu'administrateur");
        Assert.Contains("Le chemin du dossier parent de l'exécutable est : ", launcher.Output);
        // The updater the launcher saved must match the server's copy byte for byte. The elevated
        // start of it then fails on Linux, as in the Play test.
        Assert.Equal(File.ReadAllText(Path.Combine(Proc.Root, "stubs/LauncherServer/content/darklauncher/Update DarkLauncher.exe")),
            File.ReadAllText(Data(home, "darklauncher", "Update DarkLauncher.exe")));
        screen = launcher.Screen();
        Assert.Null(Line(screen, "UpdateButton"));
        Assert.Null(Line(screen, "UpdateCategory"));
        // After the failed start the update entries are removed, yet the launcher keeps running.
        Assert.False(launcher.Exits(0.5));
    }

    [Fact]
    public void ErrorScreen_ReportsTheFailedRequest_AndFollowsTheServer()
    {
        var home = NewHome();
        var port = Proc.FreePort();
        // This server is not in a using block so that it can be disposed partway through. Its port
        // is kept so that a new server can be started on the same address. This first server
        // answers with 503, as the assertions below expect.
        var server = new Server(null, port);
        using var launcher = new Launcher(server.Address, home);
        var screen = launcher.WaitScreen(s => s.Contains("<i>HTTP/1.1 503 Service Unavailable</i>") && s.Contains("Update | button |"));
        server.WaitFor("[Webhook] **IsLauncherUpToDate()**");
        Assert.Contains("Title | text \"Une erreur est survenue : \"<i>HTTP/1.1 503 Service Unavailable</i>\"\\nLe serveur est soit inaccessible, soit éteint.\"", screen);
        Assert.Contains("Messages | text \"<b>IsLauncherUpToDate()</b>\\n<u>url:</u> https://launcher-server.example/api/DarkLauncher/status/Beta%201.2", screen);

        // Update is clicked twice, and the single "[Log] Added" line shows that the second click
        // starts no second download.
        launcher.Send($"click {Id(screen, "Update")}", $"click {Id(screen, "Update")}");
        launcher.WaitFor("[Warning] Erreur lors du lancement en tant qu'administrateur");
        Assert.Single(launcher.Output.Split('\n'), "[Log] Added");
        Assert.True(File.Exists(Data(home, "darklauncher", "Update DarkLauncher.exe")));
        server.Dispose();
        // With the server gone the Update button becomes not interactable. The button comes back
        // once a server answers on the port again.
        launcher.WaitScreen(s => s.Contains("Update | button (not interactable)"));
        using var restarted = new Server("Beta 1.2", port);
        launcher.WaitScreen(s => s.Contains("Update | button |"));
        launcher.Send("click Restart");
        // Restart leaves the error screen and loads the main menu with its game entries.
        launcher.WaitScreen(s => s.StartsWith("== screen MainMenu") && s.Contains("Game(Clone)"));
    }

    [Fact]
    public void LogConsole_ShowsTheCollectedLogOnF1()
    {
        // Offline with no saved catalogue, the launch request names a game that the launcher does not hold.
        using var launcher = new Launcher(Closed, NewHome(), "darklauncher://start/Racer");
        // The launch request names a game that is missing from the empty catalogue, and the
        // exception it raises is what the console must show.
        launcher.WaitFor("[Exception] System.NullReferenceException");
        launcher.Send("key F1");

        var screen = launcher.WaitScreen(s => s.Contains("GUI|  [Exception] : System.NullReferenceException"));
        // The console shows the collected log in the order it was written, from the early ping
        // failure to the exception's stack trace.
        Assert.Matches(@"GUI\|  \[Log\] : Ping failed: Cannot connect to destination host\n(.*\n)*GUI\|    at PopupManager.ShowPopup", screen);
        launcher.Send("key F1");
        launcher.WaitScreen(s => !s.Contains("GUI|"));
    }

    [Fact]
    public void CategoryNavigation_ScrollsSmoothlyToTheSection()
    {
        using var server = new Server("Beta 1.3");
        using var launcher = new Launcher(server.Address, NewHome());
        var screen = launcher.Loaded();
        launcher.Send($"click {Id(screen, "Réflexion", "CategoryButtons")}", "wait 0.4");

        // The position is read 0.4 s into the scroll. It must lie strictly between the start and
        // the target of 680, which shows the scroll is animated and does not jump.
        var scroll = float.Parse(Regex.Match(launcher.Screen(), @"Scroll \| scroll ([\d.]+)").Groups[1].Value);
        Assert.InRange(scroll, 1, 679);
        launcher.WaitScreen(s => s.Contains("Scroll | scroll 680\n"));
        // With the "Beta 1.3" server the update section is at the top of the list, so its button
        // scrolls back to 0.
        launcher.Send("click UpdateButton");
        launcher.WaitScreen(s => s.Contains("Scroll | scroll 0\n"));
    }

    [Fact]
    public void Hover_EasesTheButtonTextAndSetsTheEntryAnimator()
    {
        using var server = new Server();
        using var launcher = new Launcher(server.Address, NewHome());
        launcher.Loaded();
        launcher.Send("hover LibraryButton", "hover Game(Clone)", "wait 0.1");

        // After 0.1 s the hovered text size must lie above 24 and no higher than 30, so it is
        // still easing. It later settles at exactly 30 and returns to 24 on leave.
        var size = float.Parse(Regex.Match(launcher.Screen(), @"text ""Bibliothèque"" #FFFFFFFF size ([\d.]+)").Groups[1].Value);
        Assert.InRange(size, 24.01f, 30);
        var screen = launcher.WaitScreen(s => s.Contains("text \"Bibliothèque\" #FFFFFFFF size 30\n"));
        Assert.Contains("Game(Clone) | animator isOver=True", screen);
        launcher.Send("leave LibraryButton", "leave Game(Clone)");
        screen = launcher.WaitScreen(s => s.Contains("text \"Bibliothèque\" #FFFFFFFF size 24\n"));
        Assert.Contains("Game(Clone) | animator isOver=False", screen);
    }

    [Fact]
    public void SpeedGraph_PlotsEachSpeedAgainstTheFastest()
    {
        // Loads the scene in the test process so that the graph's methods can be called and its
        // spline read directly.
        InProcess.Load("MainMenu");
        var graph = UnityEngine.Object.FindObjectOfType<DownloadSpeedGraph>();
        var spline = graph.spriteShapeController.spline;
        graph.AddSpeedPoint(2048);
        graph.AddSpeedPoint(1024);
        Assert.Equal("2 KB/s", graph.downloadSpeedMax.text);
        // Heights are scaled against the fastest speed. Here 2048 is twice 1024, so the first
        // point is twice the height of the second.
        Assert.Equal(2 * spline.GetPosition(1).y, spline.GetPosition(0).y);
        Assert.True(spline.GetPosition(1).y > 0);

        // That makes 101 points, yet the count stays at 100, so the oldest is dropped. With 2048
        // gone, 1024 becomes the fastest (label "1 KB/s") and is twice the 512 that follows it.
        for (var i = 0; i < 99; i++) graph.AddSpeedPoint(512);
        Assert.Equal(100, spline.GetPointCount());
        Assert.Equal("1 KB/s", graph.downloadSpeedMax.text);
        Assert.Equal(2 * spline.GetPosition(1).y, spline.GetPosition(0).y);
    }

    [Fact]
    public void Helpers_FormatAndParseAsTheirCommentsSay()
    {
        // The invariant culture makes the decimal separator ".", so "1.5 KB" does not depend on
        // the machine's locale.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        // 1536 / 1024 gives 1.5 KB. 1023 stays in bytes, and a negative size such as -2048 is not
        // scaled. 2^50 is 1024^5, so it prints as 1024 TB because TB is the largest unit.
        Assert.Equal("1.5 KB", Utilities.FormatBytes(1536));
        Assert.Equal("1023 B", Utilities.FormatBytes(1023));
        Assert.Equal("-2048 B", Utilities.FormatBytes(-2048));
        Assert.Equal("1024 TB", Utilities.FormatBytes(1L << 50));
        // 3725.9 s is 3600 + 120 + 5.9, so 1h 2m 5s with the fraction dropped. 90000 s stays as
        // 25h because hours do not roll over into days.
        Assert.Equal("1h 2m 5s", Utilities.FormatTime(3725.9f));
        Assert.Equal("25h 0m 0s", Utilities.FormatTime(90000));
        // The asserted mapping puts the middle colour at topLeft and bottomRight, top_right at
        // topRight, and bottom_left at bottomLeft.
        var gradient = Utilities.ParseVertexGradient(new ColorData { bottom_left = new[] { 255, 0, 0 }, middle = new[] { 0, 255, 0 }, top_right = new[] { 0, 0, 255 } });
        Assert.Equal("#00FF00FF #0000FFFF #FF0000FF #00FF00FF", $"{gradient.topLeft} {gradient.topRight} {gradient.bottomLeft} {gradient.bottomRight}");
    }
}
