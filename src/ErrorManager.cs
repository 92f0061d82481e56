/*
 * Drives the error screen shown after a network failure and lets the user download and run a
 * launcher updater from it. Start fills the texts from ErrorData.Instance and starts a ping loop
 * whose result enables or disables the update button. UpdateLauncher downloads the updater with a
 * progress row. When the download succeeds, the completion callback runs the downloaded file with
 * elevated rights, passing the launcher's install folder, and quits if that start succeeds. The
 * downloading flag blocks a second update while one is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class ErrorManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it refers to the last instance to wake.
    /// </summary>
    public static ErrorManager Instance;
    
    [Header("References")]
    public TMP_Text titleErrorText;
    public TMP_Text debugErrorText;
    public ButtonAnim updateButton;
    
    [Space(10)]
    public float downloadProgressUpdateRate;
    
    public GameObject downloadDataPrefab;
    public Transform downloadDataContainer;
    public Button downloadButton;
    public Slider  downloadSumSlider;
    public float   lerpSpeed;
    
    [HideInInspector]
    public float targetValue;
    public Animator downloadDropdownAnim;
    private bool isDownloadDropdownOpen;
    private static readonly int IsOpen = Animator.StringToHash("isOpen");
    private static readonly int Downloading = Animator.StringToHash("isDownloading");
    /// <summary>
    /// True from UpdateLauncher until the download coroutine ends, whatever the outcome.
    /// </summary>
    private bool downloading;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        // One collected error message per line.
        debugErrorText.text = string.Join("\n", ErrorData.Instance.errorMessages);
        
        titleErrorText.text += $"\"<i>{ErrorData.Instance.networkError}</i>\"";
        // Only these exact error strings get an explanation, and for the two unreachable-server
        // cases the update button starts disabled; any other error shows just the quoted message.
        switch (ErrorData.Instance.networkError)
        {
            case "Cannot connect to destination host":
                titleErrorText.text +=
                    "\nLe serveur est soit inaccessible, soit éteint.\nVérifiez votre connexion internet.";
                updateButton.SetInteraction(false);
                break;
            case "HTTP/1.1 503 Service Unavailable":
                titleErrorText.text += "\nLe serveur est soit inaccessible, soit éteint.";
                updateButton.SetInteraction(false);
                break;
            case "HTTP/1.1 403 Forbidden":
                titleErrorText.text += "\nVous essayez d'accéder à un fichier soit inaccessible, soit inexistant.";
                break;
        }

        StartCoroutine(PingServer());

        LoadingScreen.Instance.Hide(false);
    }
    
    private void Update()
    {
        downloadSumSlider.value = Mathf.Lerp(downloadSumSlider.value, targetValue, lerpSpeed * Time.deltaTime);
    }

    /// <summary>
    /// Each round starts a fresh coroutine instead of looping. A failed ping retries at once, each
    /// attempt bounded by the timeout, while a successful one waits 3 seconds first. The button
    /// follows the latest result, so it can override the state set in Start.
    /// </summary>
    private System.Collections.IEnumerator PingServer()
    {
        using (UnityWebRequest webRequest = UnityWebRequest.Get("https://launcher-server.example/api/DarkLauncher/ping"))
        {
            // The timeout is in seconds.
            webRequest.timeout = 3; // 3 secondes
            Debug.Log("Pinging server...");
            
            yield return webRequest.SendWebRequest();
            
            if (webRequest.result == UnityWebRequest.Result.ConnectionError ||
                webRequest.result == UnityWebRequest.Result.DataProcessingError || 
                webRequest.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log("Ping failed: " + webRequest.error);
                updateButton.SetInteraction(false);
                StartCoroutine(PingServer());
            }
            else
            {
                Debug.Log("Ping successful!");
                updateButton.SetInteraction(true);
                
                yield return new WaitForSeconds(3);
                
                StartCoroutine(PingServer());
            }
        }
    }

    public void UpdateLauncher()
    {
        // Repeated clicks cannot start overlapping downloads of the updater while one is running.
        if (downloading) return;
        
        downloading = true;
        // No game data is passed, so the progress row keeps its prefab name and icon.
        DownloadLauncherUpdate("darklauncher", "Update DarkLauncher.exe", null, OnUpdateLauncherDownloadComplete);
    }

    public void RestartLauncher()
    {
        SceneManager.LoadScene("MainMenu");
    }

    /// <summary>
    /// Receives the saved updater path. With the launcher at A/B/app.exe, the updater gets "A" as
    /// its argument, wrapped in quotes so a path with spaces stays one argument. The launcher quits
    /// only if StartProcessAsAdmin reports success.
    /// </summary>
    private static void OnUpdateLauncherDownloadComplete(string filePath)
    {
        string exePath = Process.GetCurrentProcess().MainModule?.FileName;
        string? exeDirectory = Path.GetDirectoryName(exePath);
        
        bool success = false;

        if (exeDirectory != null)
        {
            DirectoryInfo parentDirectory = Directory.GetParent(exeDirectory);
            if (parentDirectory != null)
            {
                string parentFolderPath = parentDirectory.FullName;
                Debug.Log($"Le chemin du dossier parent de l'exécutable est : {parentFolderPath}");
                
                success = Utilities.StartProcessAsAdmin(filePath, $"\"{parentFolderPath}\"");
            }
        }

        if (success)
        {
            Utilities.Quit();
        }
    }

    /// <summary>
    /// Flips the dropdown, whereas SetDownloadDropdown forces a given state.
    /// </summary>
    public void SwitchDownloadDropdown()
    {
        isDownloadDropdownOpen = !isDownloadDropdownOpen;
        downloadDropdownAnim.SetBool(IsOpen, isDownloadDropdownOpen);
    }
    
    private void SetDownloadDropdown(bool value)
    {
        isDownloadDropdownOpen = value;
        downloadDropdownAnim.SetBool(IsOpen, isDownloadDropdownOpen);
    }

    private void DownloadLauncherUpdate(string subdir, string fileName, GameData gameData, Action<string> onCompleted = null)
    {
        StartCoroutine(IDownloadLauncherUpdate(subdir, fileName, gameData, onCompleted));
    }
    
    /// <summary>
    /// Follows the same flow as the tracked download in Download. The entry is not added to the
    /// shared download list, the total slider always restarts at zero, and the body is always saved
    /// as bytes.
    /// </summary>
    private System.Collections.IEnumerator IDownloadLauncherUpdate(string subdir, string fileName, GameData gameData, Action<string> onCompleted = null)
    {
        DownloadDataLink downloadDataLink = Instantiate(downloadDataPrefab, downloadDataContainer).GetComponent<DownloadDataLink>();
        DownloadData downloadData = new DownloadData() { downloadGameData = gameData, downloadDataLink = downloadDataLink };
        downloadData.Setup();

        Debug.Log("Added");

        downloadButton.interactable = true;
        SetDownloadDropdown(true);
        downloadDropdownAnim.SetBool(Downloading, true);

        downloadSumSlider.value = 0;
        targetValue = 0;

        string url = $"{GameManager.BaseDownloadUrl}{subdir}/{fileName}";
        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            webRequest.downloadHandler = new DownloadHandlerBuffer();
            UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();
            
            long totalSize = 0;
            while (!operation.isDone)
            {
                // Content-Length is read once, after bytes arrive; without it the reported
                // progress stays 0 until the request ends.
                if (webRequest.downloadedBytes > 0 && totalSize == 0)
                {
                    // Essayer de récupérer la taille totale si disponible
                    if (long.TryParse(webRequest.GetResponseHeader("Content-Length"), out long contentLength))
                    {
                        totalSize = contentLength;
                    }
                }
                
                // Calcul de la progression
                long downloadedBytes = (long)webRequest.downloadedBytes;
                float progressPercentage = totalSize > 0 ? ((float)downloadedBytes / totalSize) * 100f : 0f;
                
                downloadData.SetProgress(progressPercentage);
                
                if (downloadProgressUpdateRate == 0)
                    yield return null;
                else
                    yield return new WaitForSeconds(downloadProgressUpdateRate); // Seconde entre chaque mise à jour
            }
            
            // Only success saves anything; every failure, network errors included, is logged and
            // reported, and onCompleted is not called.
            switch (webRequest.result)
            {
                case UnityWebRequest.Result.Success:
                    yield return null;
                        
                    byte[] downloadedData = webRequest.downloadHandler.data;
                        
                    SaveToFile(downloadedData, subdir, fileName);
                        
                    // The callback runs before any unzip; for the updater executable it is the
                    // step that starts the update.
                    onCompleted?.Invoke(Path.Combine(Application.persistentDataPath, subdir, fileName));

                    if (Path.GetExtension(fileName).ToLower() == ".zip")
                    {
                        yield return null;
                            
                        string zipFilePath = Path.Combine(Application.persistentDataPath, subdir, fileName);
                        UnzipFile(zipFilePath);
                    }

                    break;
                default:
                    Debug.LogError("Erreur lors du téléchargement: " + webRequest.error);
                    Debug.LogError($"subdir -> {subdir}");
                    Debug.LogError($"fileName -> {fileName}");
                    Debug.LogError($"onCompleted -> {onCompleted?.Method.Name ?? "null"}");
                    
                    Utilities.Error(webRequest.error, "<b>IDownloadData()</b>", $"<u>url:</u> `{url}`", $"<u>error:</u> {webRequest.error}", $"<u>subdir:</u> {subdir}", $"<u>fileName:</u> {fileName}", $"<u>onCompleted:</u> {onCompleted?.Method.Name ?? "null"}");
                    break;
            }
        }
        
        // Runs for every outcome, so after a failed download the flag clears and the update can be
        // tried again.
        Destroy(downloadDataLink.gameObject);
        downloading = false;
        downloadButton.interactable = false;
        SetDownloadDropdown(false);
        downloadDropdownAnim.SetBool(Downloading, false);
    }
    
    /// <summary>
    /// Creates the folder under persistentDataPath when needed and overwrites an existing file.
    /// </summary>
    private static void SaveToFile(byte[] data, string subdir, string fileName)
    {
        string directoryPath = Path.Combine(Application.persistentDataPath, subdir);

        if (!Directory.Exists(directoryPath))
            Directory.CreateDirectory(directoryPath);

        string saveFilePath = Path.Combine(directoryPath, fileName);
        File.WriteAllBytes(saveFilePath, data);
    }
    
    /// <summary>
    /// Extracts into a folder named after the archive, placed beside it, then deletes the archive;
    /// a missing archive is only logged.
    /// </summary>
    private static void UnzipFile(string zipPath)
    {
        if (File.Exists(zipPath))
        {
            string? directory = Path.GetDirectoryName(zipPath);
            string folderName = Path.GetFileNameWithoutExtension(zipPath);

            if (directory != null)
            {
                string extractPath = Path.Combine(directory, folderName);
                Directory.CreateDirectory(extractPath);
                ZipFile.ExtractToDirectory(zipPath, extractPath);
            }

            File.Delete(zipPath);
        }
        else
        {
            Debug.LogError("Le fichier zip n'existe pas : " + zipPath);
        }
    }
}
