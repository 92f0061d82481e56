/*
 * Downloads files from the server into Application.persistentDataPath and reports what is
 * installed there. DownloadInstantData and DownloadGame each start a coroutine on
 * GameManager.Instance. The coroutine fetches BaseDownloadUrl plus subdir/fileName and saves the
 * body under persistentDataPath/subdir. A .zip archive is then extracted into a sibling folder and
 * deleted. DownloadGame also records each running download in a shared static list of
 * DownloadData, whose progress values are averaged by GetDownloadSum, and it shows the download UI
 * while that list is non-empty. IsDownloaded and DeleteGame read folder names as a game name
 * followed by a space-separated version.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

public static class Download
{
    /// <summary>
    /// Shape of the status reply read by IsLauncherUpToDate; JsonUtility fills the public field
    /// from the JSON key of the same name.
    /// </summary>
    [Serializable]
    public class ServerResponse
    {
        public bool success;
    }
    
    /// <summary>
    /// Downloads in flight from DownloadGame, in start order; an entry stays from the start of its
    /// coroutine until its request has been handled, and IsDownloading and GetDownloadSum read it.
    /// </summary>
    private static readonly List<DownloadData> downloadDatas = new List<DownloadData>();
    /// <summary>
    /// Hashed once so every SetBool call on the dropdown animator reuses the same parameter id.
    /// </summary>
    private static readonly int Downloading = Animator.StringToHash("isDownloading");

    /// <summary>
    /// Runs on GameManager.Instance, so that object must exist; the result arrives only through
    /// onCompleted and nothing is added to the tracked download list.
    /// </summary>
    public static void DownloadInstantData(string subdir, string fileName, Action<string> onCompleted = null)
    {
        GameManager.Instance.StartCoroutine(IDownloadInstantData(subdir, fileName, onCompleted));
    }
    
    private static IEnumerator IDownloadInstantData(string subdir, string fileName, Action<string> onCompleted)
    {
        // BaseDownloadUrl is joined without a separator, so it must end with a slash; e.g. a base
        // ending in "/files/", subdir "Foo" and file "Foo.png" give ".../files/Foo/Foo.png".
        string url = $"{GameManager.BaseDownloadUrl}{subdir}/{fileName}";
        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            webRequest.downloadHandler = new DownloadHandlerBuffer();
            UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();
            
            // Yielding the operation itself suspends until it completes, so the loop body normally
            // runs once.
            while (!operation.isDone)
            {
                yield return operation;
            }
            
            switch (webRequest.result)
            {
                // For network or HTTP errors the callback still receives the local path the file
                // would be saved to, so a copy from an earlier run can stand in; whether that file
                // exists is not checked.
                case UnityWebRequest.Result.ConnectionError:
                case UnityWebRequest.Result.ProtocolError:
                    yield return null;
                    
                    onCompleted?.Invoke(Path.Combine(Application.persistentDataPath, subdir, fileName));
                    break;
                case UnityWebRequest.Result.Success:
                    // Vérifier si le fichier est binaire ou texte
                    bool isBinaryFile = Path.GetExtension(fileName).ToLower() is ".zip" or ".png" or ".exe";
                    // Only .zip, .png and .exe count as binary, compared after ToLower so ".PNG"
                    // also matches; any other extension, or none, is decoded and saved as text.
                    if (isBinaryFile)
                    {
                        yield return null;
                        
                        byte[] downloadedData = webRequest.downloadHandler.data;
                        
                        SaveToFile(downloadedData, subdir, fileName);
                        
                        // Binary callers get the saved path, not the bytes; for a zip this runs
                        // before extraction, so the callback still sees the archive.
                        onCompleted?.Invoke(Path.Combine(Application.persistentDataPath, subdir, fileName));

                        if (Path.GetExtension(fileName).ToLower() == ".zip")
                        {
                            yield return null;
                            
                            // For example, Foo/Foo.zip is extracted into Foo/Foo/, and UnzipFile
                            // then removes the archive.
                            string zipFilePath = Path.Combine(Application.persistentDataPath, subdir, fileName);
                            UnzipFile(zipFilePath);
                        }
                    }
                    else
                    {
                        yield return null;
                        
                        string downloadedText = webRequest.downloadHandler.text;
                        
                        SaveToFile(downloadedText, subdir, fileName);

                        // Text callers receive the content itself rather than a path, so one
                        // callback can get either form depending on the extension.
                        onCompleted?.Invoke(downloadedText);
                    }
                    break;
                // Reached for any result other than success, connection error or protocol error,
                // such as a data processing error; onCompleted is not called here.
                default:
                    Debug.LogError("Erreur lors du téléchargement: " + webRequest.error);
                    Debug.LogError($"subdir -> {subdir}");
                    Debug.LogError($"fileName -> {fileName}");
                    Debug.LogError($"onCompleted -> {onCompleted?.Method.Name ?? "null"}");
                    
                    Utilities.Error(webRequest.error, "<b>IDownloadData()</b>", $"<u>url:</u> `{url}`", $"<u>error:</u> {webRequest.error}", $"<u>subdir:</u> {subdir}", $"<u>fileName:</u> {fileName}", $"<u>onCompleted:</u> {onCompleted?.Method.Name ?? "null"}");
                    break;
            }
        }
        
        // Runs after every outcome so the view matches whatever was or was not written to disk.
        GameManager.Instance.RefreshView();
    }

    /// <summary>
    /// Unlike DownloadInstantData this registers a tracked entry with a progress row; IsDownloading
    /// returns true for this gameData until the coroutine finishes.
    /// </summary>
    public static void DownloadGame(string subdir, string fileName, GameData gameData, Action<string> onCompleted = null)
    {
        GameManager.Instance.StartCoroutine(IDownloadGame(subdir, fileName, gameData, onCompleted));
    }
    
    private static IEnumerator IDownloadGame(string subdir, string fileName, GameData gameData, Action<string> onCompleted = null)
    {
        // One UI row per download, parented under downloadDataContainer; Setup fills in its name
        // and icon, which can itself start an instant download of the icon.
        DownloadDataLink downloadDataLink = Object.Instantiate(GameManager.Instance.downloadDataPrefab, GameManager.Instance.downloadDataContainer).GetComponent<DownloadDataLink>();
        DownloadData downloadData = new DownloadData() { downloadGameData = gameData, downloadDataLink = downloadDataLink };
        downloadData.Setup();
        
        downloadDatas.Add(downloadData);
        
        Debug.Log("Added");

        GameManager.Instance.downloadButton.interactable = true;
        GameManager.Instance.SetDownloadDropdown(true);
        GameManager.Instance.downloadDropdownAnim.SetBool(Downloading, true);

        // Only the first concurrent download resets the total slider; later ones join the running
        // average without snapping it back to zero.
        if (downloadDatas.Count <= 1)
        {
            GameManager.Instance.downloadSumSlider.value = 0;
            GameManager.Instance.targetValue = 0;
        }

        string url = $"{GameManager.BaseDownloadUrl}{subdir}/{fileName}";
        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            webRequest.downloadHandler = new DownloadHandlerBuffer();
            UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();
            
            long totalSize = 0;
            // Polls every frame, or every downloadProgressUpdateRate seconds, and turns the bytes
            // received so far into a 0–100 value.
            while (!operation.isDone)
            {
                // Content-Length is read once, after bytes start arriving; if the header is
                // missing or unparsable, totalSize stays 0 and progress is reported as 0 until the
                // request ends.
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
                // For example, 5,000,000 bytes received of 20,000,000 gives 25.
                float progressPercentage = totalSize > 0 ? ((float)downloadedBytes / totalSize) * 100f : 0f;
                
                downloadData.SetProgress(progressPercentage);
                
                if (GameManager.Instance.downloadProgressUpdateRate == 0)
                    yield return null; 
                else
                    yield return new WaitForSeconds(GameManager.Instance.downloadProgressUpdateRate); // Seconde entre chaque mise à jour
            }
            
            switch (webRequest.result)
            {
                // Network and HTTP failures are only logged here; nothing is saved and onCompleted
                // is not called.
                case UnityWebRequest.Result.ConnectionError:
                case UnityWebRequest.Result.ProtocolError:
                    yield return null;
                    
                    Debug.LogError("Erreur lors du téléchargement: " + webRequest.error);
                    break;
                case UnityWebRequest.Result.Success:
                    // Vérifier si le fichier est binaire ou texte
                    bool isBinaryFile = Path.GetExtension(fileName).ToLower() is ".zip" or ".png" or ".exe";
                    if (isBinaryFile)
                    {
                        yield return null;
                        
                        byte[] downloadedData = webRequest.downloadHandler.data;
                        
                        SaveToFile(downloadedData, subdir, fileName);
                        
                        onCompleted?.Invoke(Path.Combine(Application.persistentDataPath, subdir, fileName));

                        if (Path.GetExtension(fileName).ToLower() == ".zip")
                        {
                            yield return null;
                            
                            string zipFilePath = Path.Combine(Application.persistentDataPath, subdir, fileName);
                            UnzipFile(zipFilePath);
                        }
                    }
                    else
                    {
                        yield return null;
                        
                        string downloadedText = webRequest.downloadHandler.text;
                        
                        SaveToFile(downloadedText, subdir, fileName);

                        onCompleted?.Invoke(downloadedText);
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
        
        // Cleanup runs for every result, so a failed download also leaves the list and its row is
        // destroyed.
        downloadDatas.Remove(downloadData);
        Object.Destroy(downloadDataLink.gameObject);

        // The download UI is hidden only when the last tracked download ends.
        if (downloadDatas.Count <= 0)
        {
            GameManager.Instance.downloadButton.interactable = false;
            GameManager.Instance.SetDownloadDropdown(false);
            GameManager.Instance.downloadDropdownAnim.SetBool(Downloading, false);
        }
        
        GameManager.Instance.RefreshView();
    }
    
    /// <summary>
    /// Creates subdir under persistentDataPath when needed and overwrites any existing file of the
    /// same name.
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
    /// Same as the byte overload, but writes the string through File.WriteAllText, which encodes it
    /// as UTF-8 without a byte order mark.
    /// </summary>
    private static void SaveToFile(string data, string subdir, string fileName)
    {
        string directoryPath = Path.Combine(Application.persistentDataPath, subdir);

        if (!Directory.Exists(directoryPath))
            Directory.CreateDirectory(directoryPath);

        string saveFilePath = Path.Combine(directoryPath, fileName);
        File.WriteAllText(saveFilePath, data);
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

    /// <summary>
    /// Returns the state, the installed version and the requested version; the installed version is
    /// empty when nothing is found.
    /// </summary>
    public static Tuple<State, string, string> IsDownloaded(GameData game)
    {
        return IsDownloaded(game.name, game.version);
    }
    
    /// <summary>
    /// Scans two levels, each folder directly under persistentDataPath and then each of its
    /// subfolders; the first subfolder whose leading token equals the game name decides the result.
    /// </summary>
    private static Tuple<State, string, string> IsDownloaded(string name, string version)
    {
        string[] ApplicationPersistentPaths = Directory.GetDirectories(Application.persistentDataPath);

        foreach (string folder in ApplicationPersistentPaths)
        {
            string[] versionSubFolder = Directory.GetDirectories(folder);

            foreach (string game in versionSubFolder)
            {
                string folderName = Path.GetFileName(game);
                // For example, a folder "Foo 1.2 beta" gives name "Foo" and version "1.2 beta",
                // and a folder "Foo" gives an empty version.
                string[] gameSplit = folderName.Split(" ", StringSplitOptions.None);
                string gameName = gameSplit[0];
                string gameVersion = string.Join(" ", gameSplit.Skip(1));

                if(gameName == name)
                {
                    // The installed version is compared with the lowercased requested version, so
                    // a folder version "1.2b" matches a requested "1.2B" but a folder version
                    // "1.2B" does not; any mismatch, including an empty installed version, gives
                    // NeedUpdate.
                    State state = gameVersion == version.ToLower() ? State.NoNeed : State.NeedUpdate;
                    return Tuple.Create(state, gameVersion, version);
                }
            }
        }

        // No matching folder means the game was never installed.
        return Tuple.Create(State.NeedDownload, "", version);
    }

    /// <summary>
    /// Synchronous check against the status endpoint; it returns the server's success flag, or
    /// false when the request fails.
    /// </summary>
    public static bool IsLauncherUpToDate()
    {
        // Offline, the version cannot be checked and the library stays usable.
        if (Debug.isDebugBuild || !GameManager.IsOnline) return true;

        // Spaces in the version are escaped so it can sit in the URL path, e.g. "1.0 beta" becomes
        // "1.0%20beta"; no other character is escaped.
        string url = $"{GameManager.BaseStatusUrl}{Application.version.Replace(" ", "%20")}";
        UnityWebRequest webRequest = UnityWebRequest.Get(url);
        
        try
        {
            webRequest.downloadHandler = new DownloadHandlerBuffer();
            webRequest.SendWebRequest();
            
            // Waits in place until the request ends, so the method returns only after the server
            // replies or the request fails.
            while (!webRequest.isDone)
            {
            }
            
            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Erreur lors du téléchargement: " + webRequest.error);
                Utilities.Error(webRequest.error, "<b>IsLauncherUpToDate()</b>", $"<u>url:</u> {url}", $"<u>error:</u> {webRequest.error}");
                return false;
            }
            
            string downloadedText = webRequest.downloadHandler.text;
            ServerResponse response = JsonUtility.FromJson<ServerResponse>(downloadedText);
            // For example, a body of {"success":true} returns true, and a body without the key
            // leaves the default false.
            return response.success;
        }
        finally
        {
            // Disposal sits in finally so the request is released on every return path.
            webRequest?.Dispose();
        }
    }

    /// <summary>
    /// Removes a game's installed content but keeps its icons. filePath is matched only by the
    /// first space-separated token of its last segment, e.g. ".../Foo 1.2" matches top-level
    /// folders "Foo" and "Foo 2", and every matching folder is processed.
    /// </summary>
    public static void DeleteGame(string filePath)
    {
        string[] ApplicationPersistentPaths = Directory.GetDirectories(Application.persistentDataPath);
        foreach (string folder in ApplicationPersistentPaths)
        {
            string[] gameSplit = Path.GetFileName(folder).Split(" ", StringSplitOptions.None);
            string[] filePathSplit = Path.GetFileName(filePath).Split(" ", StringSplitOptions.None);

            if (gameSplit[0] != filePathSplit[0]) continue;
            foreach (string file in Directory.GetFiles(folder))
            {
                string fileName = Path.GetFileName(file);
                string gameName = filePathSplit[0];
                // Files named "<name>.png" and "<name> big.png" are kept; every other file
                // directly in the folder is deleted.
                string fileMainIcon = gameName + ".png";
                string fileSplashIcon = gameName + " big.png";
                
                // Garder les images
                if (fileName == fileMainIcon || fileName == fileSplashIcon) continue;
                
                File.Delete(file);
            }
            
            // Every subfolder, including extracted version folders, is deleted with all its
            // contents.
            string[] subdirectories = Directory.GetDirectories(folder);
            foreach (string subdirectory in subdirectories)
            {
                Directory.Delete(subdirectory, true);
            }
        }
        
        GameManager.Instance.RefreshView();
    }
    
    /// <summary>
    /// Compares references, so only the same GameData instance that was passed to DownloadGame
    /// counts; an equal copy does not.
    /// </summary>
    public static bool IsDownloading(GameData gameData)
    {
        foreach (DownloadData downloadData in downloadDatas)
        {
            if (downloadData.downloadGameData == gameData)
            {
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Average of all tracked progress values, e.g. two downloads at 20 and 60 give 40; this
    /// becomes the target of the total slider.
    /// </summary>
    public static float GetDownloadSum()
    {
        float sum = 0;
        foreach (DownloadData downloadData in downloadDatas)
        {
            sum += downloadData.downloadValue;
        }
        return sum / downloadDatas.Count;
    }
}

/// <summary>
/// One tracked download: it links the game being fetched with its UI row and holds its last
/// progress percentage.
/// </summary>
public class DownloadData
{
    public GameData downloadGameData;
    public DownloadDataLink downloadDataLink;
    public float downloadValue = 0;

    /// <summary>
    /// Without game data, as when ErrorManager passes null, the row keeps the prefab's name and
    /// image.
    /// </summary>
    public void Setup()
    {
        if (downloadGameData == null)
        {
            return;
        }

        downloadDataLink.downloadGameName.text = downloadGameData.display_name;

        // The icon path follows the persistentDataPath/name/name.png layout that the instant
        // download writes to; a missing icon is fetched, and SetupImage receives the saved path
        // through the binary-file callback.
        string path = Path.Combine(Application.persistentDataPath, downloadGameData.name, downloadGameData.name + ".png");
        if(File.Exists(path))
        {
            SetupImage(path);
        }
        else
        {
            Download.DownloadInstantData(downloadGameData.name, downloadGameData.name + ".png", SetupImage);
        }
    }

    /// <summary>
    /// Every update also recomputes the average over all tracked downloads into
    /// GameManager.Instance.targetValue.
    /// </summary>
    public void SetProgress(float value)
    {
        downloadValue = value;
        downloadDataLink.SetProgress(value);

        GameManager.Instance.targetValue = Download.GetDownloadSum();
    }
    
    private void SetupImage(string filePath)
    {
        Utilities.LoadImage(filePath, downloadDataLink.downloadGameImage);
    }
}
