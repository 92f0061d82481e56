// The rules, branches and error paths that the jobs rest on.
using UnityEngine;
using Xunit;
using static Tests.Launcher;

namespace Tests;

/// <summary>
/// Tests run one at a time because of the assembly-level setting in Launcher.cs; that matters
/// because Tcp always targets port 5000 and InProcess.Load changes process-wide environment
/// variables.
/// </summary>
public class RuleTests
{
    [Fact]
    public void Popup_OffersTheActionThatTheGameStateAllows()
    {
        var home = NewHome();
        // Both games get a version folder, yet the launch requests below show different popups:
        // Update for Blocks and Play for Racer.
        Install(home, "Racer", "alpha 1.0");
        Install(home, "Blocks", "beta 2.0");
        using var server = new Server();
        using var launcher = new Launcher(server.Address, home);
        launcher.Loaded();
        Tcp("start/Blocks");

        var screen = launcher.WaitScreen(s => s.Contains("Name | text \"Blocks\""));
        Assert.Contains("\"Voulez-vous vraiment mettre à jour le jeu ?\"", screen);
        Assert.Equal("Update Cancel", Buttons(screen, "Description | text \"Voulez"));
        // The second request arrives while the Blocks popup is still open. The log line shows it
        // was taken in, and cancelling the first popup brings up the Racer one.
        Tcp("start/Racer");
        launcher.WaitFor("Ajout d'un popup pour le jeu : Racer");
        // The Cancel id is taken from the screen read earlier, before the second request came in.
        launcher.Send($"click {Id(screen, "Cancel")}");
        screen = launcher.WaitScreen(s => s.Contains("Name | text \"Space Racer\""));
        Assert.Contains("\"Voulez-vous vraiment jouer au jeu ?\"", screen);
        Assert.Equal("Play Cancel", Buttons(screen, "Description | text \"Voulez"));
    }

    [Fact]
    public void Settings_AnUnknownOrMistypedSettingIsLoggedAndGivesTheDefault()
    {
        var home = NewHome();
        // The settings file holds only gamesPerRow. The value 1 for afterGameStart therefore does
        // not come from the file.
        Directory.CreateDirectory(Data(home, "darklauncher"));
        File.WriteAllText(Data(home, "darklauncher", "settings.json"), "{\"gamesPerRow\": 5}");
        InProcess.Load("MainMenu", home);
        var settings = SettingsManager.Instance;
        Assert.Equal(5, settings.GetSettingValue<int>("gamesPerRow"));
        Assert.Equal(1, settings.GetSettingValue<int>("afterGameStart"));

        // Log captures the console, so each call here must log an error rather than throw. The
        // unknown int reads as 0, and reading the int gamesPerRow as bool gives false.
        var log = InProcess.Log(() =>
        {
            Assert.Equal(0, settings.GetSettingValue<int>("missing"));
            Assert.False(settings.GetSettingValue<bool>("gamesPerRow"));
            settings.UpdateSettingValue("missing", 2);
        });
        Assert.Contains("[Error] The setting 'missing' does not exist.", log);
        Assert.Contains("[Error] Type mismatch for setting 'gamesPerRow'. Expected System.Boolean, but got System.Int32.", log);
        Assert.Contains("[Error] Le paramètre 'missing' n'existe pas.", log);
    }

    [Fact]
    public void AutoLogin_RefusesAnAccountWithoutUsername()
    {
        var home = NewHome();
        using var server = new Server();
        server.CreateAccount("alice", "secret");
        server.Send(HttpMethod.Post, "/api/Accounts/create", "{\"username\":\"\",\"password\":\"x\",\"hashCode\":\"nameless\"}");
        // Logging in with the first launcher leaves a hash_code file under HOME. Overwriting it
        // with the hash of the account that has an empty username makes the second start's
        // automatic login fail.
        using (var first = new Launcher(server.Address, home)) first.LogIn("alice", "secret");
        File.WriteAllText(Directory.GetFiles(home, "*hash_code*").Single(), "nameless");

        using var launcher = new Launcher(server.Address, home);
        var screen = launcher.Loaded();
        Assert.Contains("\"01/01 connexion au profile <b>(échouée)</b>\"", screen);
        Assert.Contains("Username | text \"<i>Non connecté</i>\"", Block(screen, "QuitButton"));
    }

    [Fact]
    public void ErrorScreen_ExplainsEachNetworkErrorItKnows()
    {
        // Each case gives the network error, the explanation expected after the quoted error in
        // the title, and whether the update button stays usable. A 404 adds no explanation.
        var cases = new[]
        {
            ("Cannot connect to destination host", "\nLe serveur est soit inaccessible, soit éteint.\nVérifiez votre connexion internet.", false),
            ("HTTP/1.1 503 Service Unavailable", "\nLe serveur est soit inaccessible, soit éteint.", false),
            ("HTTP/1.1 403 Forbidden", "\nVous essayez d'accéder à un fichier soit inaccessible, soit inexistant.", true),
            ("HTTP/1.1 404 Not Found", "", true),
        };
        foreach (var (error, explanation, updatable) in cases)
        {
            // The ErrorData object is made only when none exists. Its fields are set again before
            // each scene load.
            if (!ErrorData.Instance) new GameObject("ErrorData").AddComponent<ErrorData>();
            ErrorData.Instance.networkError = error;
            ErrorData.Instance.errorMessages = new[] { "<b>IDownloadData()</b>", "<u>error:</u> " + error };
            InProcess.Load("ErrorMenu");
            // One frame runs after loading, before the error texts are read.
            Player.Frame();

            var manager = UnityEngine.Object.FindObjectOfType<ErrorManager>();
            Assert.Equal($"Une erreur est survenue : \"<i>{error}</i>\"{explanation}", manager.titleErrorText.text);
            Assert.Equal($"<b>IDownloadData()</b>\n<u>error:</u> {error}", manager.debugErrorText.text);
            Assert.Equal(updatable, manager.updateButton.button.interactable);
        }
    }

    [Fact]
    public void LaunchRequest_OnTheCommandLineInAnotherFormIsOnlyLogged()
    {
        var home = NewHome();
        Cache(home);
        // Nothing listens on the fresh free port, so the launcher starts without a server and
        // shows the catalogue that Cache copied in. The argument lacks the expected launch form.
        using var launcher = new Launcher(Server.Url(Proc.FreePort()), home, "other://start/Racer");
        var screen = launcher.Loaded();
        Assert.Contains("[Log] Commande invalide : other://start/Racer", launcher.Output);
        Assert.Contains("Popup | animator\n  #", screen);
    }

    [Fact]
    public void Download_ThatTheServerDoesNotHave_LeavesTheGameToDownload()
    {
        var home = NewHome();
        using var server = new Server();
        using var launcher = new Launcher(server.Address, home);
        launcher.Send($"click {Id(launcher.Loaded(), "Download", "\"Quest\"")}", "wait 0.5");

        launcher.WaitScreen(s => Buttons(s, "\"Quest\"") == "Download" && s.Contains("isOpen=False isDownloading=False"));
        Assert.Contains("[Error] Erreur lors du téléchargement: HTTP/1.1 404 Not Found", launcher.Output);
        // After the failed download, the game folder holds only its two cached images and no
        // version folder. Order sorts the names so the comparison does not depend on listing
        // order.
        Assert.Equal(new[] { "Quest big.png", "Quest.png" }, Directory.GetFileSystemEntries(Data(home, "Quest")).Select(Path.GetFileName).Order());
    }
}
