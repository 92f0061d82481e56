using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System.Runtime.InteropServices;
using Debug = UnityEngine.Debug;

public static class Utilities
{
    // Constantes pour ShowWindow
    private const int SW_MINIMIZE = 6;  // Minimiser la fenêtre
    private const int SW_RESTORE = 9;   // Restaurer la fenêtre

    // Récupère le handle de la fenêtre active
    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    // Importer SetForegroundWindow de user32.dll pour changer la fenêtre active
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    // Obtenir le handle de la fenêtre en premier plan
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    // Importer ShowWindow de user32.dll pour contrôler la fenêtre
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    // Importer des fonctions pour obtenir l'identifiant de thread de la fenêtre
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    // Importer des fonctions pour activer la gestion des entrées de thread
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    public static void MinimizeWindow()
    {
        // Obtenir le handle de la fenêtre active
        IntPtr handle = Utilities.GetActiveWindow();

        // Minimiser la fenêtre
        ShowWindow(handle, SW_MINIMIZE);
    }

    public static void FocusUnityWindow()
    {
        // Obtenir le handle de la fenêtre Unity
        IntPtr hWnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

        if (hWnd == IntPtr.Zero)
        {
            Debug.LogWarning("Impossible de trouver le handle de la fenêtre du jeu.");
            return;
        }

        // The foreground window may belong to another process, so its thread id usually differs
        // from the game's.
        IntPtr foregroundWindow = GetForegroundWindow();
        uint foregroundThreadId, unityThreadId;

        // Obtenir les identifiants de thread pour la fenêtre Unity et la fenêtre en premier plan
        unityThreadId = GetWindowThreadProcessId(hWnd, out _);
        foregroundThreadId = GetWindowThreadProcessId(foregroundWindow, out _);

        // Windows only lets the foreground owner's input queue move focus, so attach to it before
        // SetForegroundWindow and detach right after; leaving it attached would keep the two
        // threads sharing input state.
        if (unityThreadId != foregroundThreadId)
        {
            // Attacher le thread Unity et le thread en premier plan pour permettre la gestion des entrées
            AttachThreadInput(unityThreadId, foregroundThreadId, true);
            SetForegroundWindow(hWnd);
            AttachThreadInput(unityThreadId, foregroundThreadId, false);
        }
        else
        {
            // Si les threads sont les mêmes, on peut directement activer la fenêtre
            SetForegroundWindow(hWnd);
        }

        // Restaurer la fenêtre si elle est minimisée
        ShowWindow(hWnd, SW_RESTORE);
    }

    public static void Quit()
    {
        // Fermer l'application
        Application.Quit();
    }

    public static void Error(string networkError, params string[] errorMessages)
    {
        // Stored before the report is sent so the error screen can read them once it loads.
        ErrorData.Instance.networkError = networkError;
        ErrorData.Instance.errorMessages = errorMessages;

        string[] app = {
            "<b>Application Info</b>",
            "<u>version:</u> " + Application.version,
            "<u>scene:</u> " + SceneManager.GetActiveScene().name,
        };

        string[] device = {
            "<b>Device Info</b>",
            "<u>operating system:</u> " + SystemInfo.operatingSystem,
            "<u>device model:</u> " + SystemInfo.deviceModel,
            $"<u>processor count:</u> {UnityEngine.SystemInfo.processorCount}",
            "<u>graphics device name:</u> " + SystemInfo.graphicsDeviceName,
            "<u>graphics memory size:</u> " + Utilities.FormatBytes(SystemInfo.graphicsMemorySize * 1000000L),
            "<u>system memory size:</u> " + Utilities.FormatBytes(SystemInfo.systemMemorySize * 1000000L),
            $"<u>network connection type:</u> {UnityEngine.Application.internetReachability}",
        };

        // The error screen loads only from the report callback, so it never appears if the report
        // never completes.
        Discord.BugReport(new string[][] { errorMessages, app, device }, () => Utilities.OnDiscordBugReportSent());
    }

    private static void OnDiscordBugReportSent()
    {
        SceneManager.LoadScene("ErrorMenu");
    }

    public static bool StartProcessAsAdmin(string exePath, string arguments = "")
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(exePath)
        {
            UseShellExecute = true,          // Nécessaire pour qu'Elevate fonctionne
            Verb = "runas",                  // Exécute avec des droits d'administrateur
            Arguments = arguments            // Arguments supplémentaires, si besoin
        };

        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Debug.LogWarning("Erreur lors du lancement en tant qu'administrateur : " + e.Message);
            return false;
        }
    }

    public static void LoadImage(string path, Image image)
    {
        Sprite sprite = GetSprite(path);
        image.sprite = sprite;
    }

    /// <summary>
    /// Returns null when the file is missing; the sprite pivot is centred.
    /// </summary>
    public static Sprite GetSprite(string path)
    {
        // Vérifie si le fichier existe avant d'essayer de le charger
        if (File.Exists(path))
        {
            // Lire les bytes de l'image
            byte[] bytes = File.ReadAllBytes(path);

            // Charger la texture à partir des bytes
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(bytes);

            // Créer un sprite à partir de la texture
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));

            return sprite;
        }
        else
        {
            Debug.LogWarning("Le fichier n'existe pas : " + path);
            return null;
        }
    }

    public static VertexGradient ParseVertexGradient(ColorData colorData)
    {
        // The middle colour fills both the top-left and bottom-right corners.
        return new VertexGradient(ParseColor(colorData.middle), ParseColor(colorData.top_right), ParseColor(colorData.bottom_left), ParseColor(colorData.middle));
    }

    public static string FormatTime(float time)
    {
        // Hours are not wrapped at 24. For example, 3725.9 gives "1h 2m 5s", since fractions of a
        // second are dropped.
        int hours = Mathf.FloorToInt(time / 3600);
        int minutes = Mathf.FloorToInt((time % 3600) / 60);
        int seconds = Mathf.FloorToInt(time % 60);
        return $"{hours}h {minutes}m {seconds}s";
    }

    public static string FormatBytes(long bytes)
    {
        string[] sizeSuffixes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        double size = bytes;

        // Stops at TB, so larger values keep growing under that suffix. For example, 1536 gives
        // "1.5 KB"; values below 1024, including negatives, stay in B.
        while (size >= 1024 && order < sizeSuffixes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size:0.##} {sizeSuffixes[order]}";
    }

    public static void OpenFolder(string filePath)
    {
        string[] documents = Directory.GetDirectories(Application.persistentDataPath);
        
        foreach(string doc in documents) {
            string[] docInfo = System.IO.Path.GetFileName(doc).Split(" ");
            string[] fileInfo = System.IO.Path.GetFileName(filePath).Split(" ");
            // A folder matches when the text before its first space equals that of the file name;
            // every matching folder opens its own Explorer window.
            if(docInfo[0] != fileInfo[0]) {
                continue;
            }

            // doc is already a full path, so Combine starts from it.
            string path = System.IO.Path.Combine(Application.persistentDataPath, doc, filePath).Replace("/", "\\") + "\\" ;
            Debug.Log(path);
            // Configurez les informations pour lancer l'explorateur de fichiers
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",   // L'application pour ouvrir des dossiers (Windows Explorer)
                ArgumentList = { path },     // Le chemin du dossier à ouvrir
            };

            // Démarrez le processus
            Process.Start(psi);
        }
    }

    /// <summary>
    /// Needs at least three 0–255 values; alpha is always 1.
    /// </summary>
    internal static Color ParseColor(int[] values) => new Color(values[0] / 255f, values[1] / 255f, values[2] / 255f);
}
