/*
 * Wraps the account and friends endpoints of a remote HTTP API as Unity coroutines. Each one
 * builds a JSON body, sends it through UnityWebRequest and reports back through a callback instead
 * of a return value, so callers must run it with StartCoroutine. An account's identity is a hex
 * SHA-256 of "username:password" made by GenerateHashCode, stored on disk through SaveHashCode and
 * LoadHashCode, and sent to the server. The friend methods read the shared static clientAccount,
 * so it must be assigned before AddFriend, GetFriends or RemoveFriend run, or they throw on null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

/// <summary>
/// Holds one Account under a field named data, so JSON shaped as {"data": {...}} maps onto it.
/// </summary>
[System.Serializable]
public class AccountData
{
    public Account data;
}

[System.Serializable]
public class Account
{
    public string username;
    /// <summary>
    /// Uses snake_case so the field name matches its JSON key directly.
    /// </summary>
    public string hash_code;
}

[System.Serializable]
public class FriendsData
{
    /// <summary>
    /// Holds a string array under the key data.
    /// </summary>
    public string[] data;
}

public static class AccountManager
{
    private const string ApiBaseUrl = "https://launcher-api.example/api";
    public const string PingUrl = "https://launcher-api.example/api/DarkLauncher/ping";

    /// <summary>
    /// Resolved once from the user profile folder, with backslash separators written into the
    /// relative part of the path.
    /// </summary>
    private static readonly string hashCodeFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData\\LocalLow\\ZendeRen\\Account\\hash_code.touchepas");

    /// <summary>
    /// Shared by every friend method, which reads username and hash_code from it when building the
    /// request.
    /// </summary>
    public static Account clientAccount;


    // ping
    public static IEnumerator PingServer(Action<bool> callback)
    {
        // The using block disposes the request once the coroutine resumes and leaves the block.
        using (UnityWebRequest webRequest = UnityWebRequest.Get(PingUrl))
        {
            // UnityWebRequest counts the timeout in seconds, and a timed-out request ends with a
            // result other than Success.
            webRequest.timeout = 3; // Timeout après quelques secondes
            Debug.Log("Pinging server...");

            yield return webRequest.SendWebRequest();

            // Only Success counts as reachable here, so every other result, including data
            // processing errors, reports false.
            if (webRequest.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("Ping successful!");
                // The callback is called without a null check, so a null callback throws here.
                callback.Invoke(true);
            }
            else
            {
                Debug.Log("Ping failed: " + webRequest.error);
                callback.Invoke(false);
            }
        }
    }

    // Create Account
    public static IEnumerator CreateAccount(string username, string password, string hashCode, Action<bool, string> callback)
    {
        string url = $"{ApiBaseUrl}/Accounts/create";
        // The anonymous object serializes with the property names username, password and hashCode.
        var postData = new { username, password, hashCode };

        string jsonData = JsonConvert.SerializeObject(postData);
        byte[] data = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(data);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");

            yield return www.SendWebRequest();
            
            // Only these two results take the failure branch; any other result falls through and
            // has its body parsed.
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log("Error creating account: " + www.error);
                callback?.Invoke(false, "Erreur de connection");
            }
            else
            {
                var result = JsonConvert.DeserializeObject<Dictionary<string, object>>(www.downloadHandler.text);
                // The "is true" test matches only a JSON boolean true, so a string "true" or the
                // number 1 counts as failure.
                if (result.TryGetValue("status", out var status) && status is true)
                {
                    callback?.Invoke(true, "Compte créé avec succès");
                }
                else
                {
                    // Any reply without status true, including one with the key missing, is
                    // reported as the username being taken.
                    callback?.Invoke(false, "Un compte utilise déjà ce pseudo");
                }
            }

        }
    }

    // Get Account Info by Hascode
    public static IEnumerator GetAccount(string hashCode, Action<string> onResult)
    {
        // The hash code travels in the URL path and again in the JSON body.
        string url = $"{ApiBaseUrl}/Accounts/get/{hashCode}";
        var postData = new { hashCode };

        string jsonData = JsonConvert.SerializeObject(postData);
        byte[] data = Encoding.UTF8.GetBytes(jsonData);

        // The GET request carries the serialized body through an upload handler, with a 5 second
        // timeout.
        using (UnityWebRequest www = new UnityWebRequest(url, "GET"))
        {
            www.uploadHandler = new UploadHandlerRaw(data);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.timeout = 5; // Augmenter le délai d'attente à 5 secondes

            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log("Error retrieving account: " + www.error);
                // Passes null on failure and the raw response text on success, leaving all parsing
                // to the caller.
                onResult.Invoke(null);
            }
            else
            {
                string accountInfo = www.downloadHandler.text;
                onResult.Invoke(accountInfo);
            }
        }
    }

    // Save hash code to file
    public static void SaveHashCode(string hashCode)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(hashCodeFilePath));
        // Creates any missing folders first, then replaces whatever the file held before.
        File.WriteAllText(hashCodeFilePath, hashCode);
    }

    // Load hash code from file
    public static string LoadHashCode()
    {
        // Returns null when no file exists and the content exactly as stored otherwise.
        return File.Exists(hashCodeFilePath) ? File.ReadAllText(hashCodeFilePath) : null;
    }

    // Generate a unique, complex hash code
    public static string GenerateHashCode(string username, string password)
    {
        // For username "a" and password "b", the hashed input is "a:b".
        string combinedString = username + ":" + password;
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedString));
            StringBuilder builder = new StringBuilder();
            foreach (byte b in bytes)
            {
                // "x2" writes each byte as two lowercase hex digits, so the 32-byte digest becomes
                // a 64-character string.
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();
        }
    }

    //add friends
    public static IEnumerator AddFriend(string friendUsername, System.Action<bool, string> onResult)
    {
        string url = $"{ApiBaseUrl}/Friends/add";
        // Identifies the caller through clientAccount's username and hash code alongside the
        // friend's name.
        var postData = new {accountUsername = clientAccount.username, accountHashCode = clientAccount.hash_code ,friendUsername };

        string jsonData = JsonConvert.SerializeObject(postData);
        byte[] data = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(data);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");

            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log("Error adding friend: " + www.error);
                onResult?.Invoke(false, "Erreur de connection");
            }
            else
            {
                var result = JsonConvert.DeserializeObject<Dictionary<string, object>>(www.downloadHandler.text);
                if (result.TryGetValue("status", out var status) && status is true)
                {
                    onResult?.Invoke(true, "Ami ajouté avec succès");
                }
                else
                {
                    onResult?.Invoke(false, "Erreur lors de l'ajout d'ami");
                }
            }
        }
    }


    public static IEnumerator GetFriends(Action<string> onResult)
    {
        // The username goes only into the URL path, and no body is sent.
        string url = $"{ApiBaseUrl}/Friends/get/{clientAccount.username}";
        using (UnityWebRequest www = new UnityWebRequest(url, "GET"))
        {
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.timeout = 5; // Augmenter le délai d'attente à 5 secondes

            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log("Error retrieving friends: " + www.error);
                // As with GetAccount, null signals failure and otherwise the raw text is passed
                // on.
                onResult.Invoke(null);
            }
            else
            {
                string accountInfo = www.downloadHandler.text;
                onResult.Invoke(accountInfo);

            }
        }
    }

     //remove friends
    public static IEnumerator RemoveFriend(string friendUsername, System.Action<bool, string> onResult)
    {
        string url = $"{ApiBaseUrl}/Friends/remove";
        var postData = new { accountUsername = clientAccount.username, accountHashCode = clientAccount.hash_code, friendUsername };

        string jsonData = JsonConvert.SerializeObject(postData);
        byte[] data = Encoding.UTF8.GetBytes(jsonData);

        // A DELETE request that still carries the JSON body, and its reply is read the same way as
        // in AddFriend.
        using (UnityWebRequest www = new UnityWebRequest(url, "DELETE"))
        {
            www.uploadHandler = new UploadHandlerRaw(data);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");

            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log("Error removing friend: " + www.error);
                onResult?.Invoke(false, "Erreur de connection");
            }
            else
            {
                var result = JsonConvert.DeserializeObject<Dictionary<string, object>>(www.downloadHandler.text);
                if (result.TryGetValue("status", out var status) && status is true)
                {
                    onResult?.Invoke(true, "Ami supprimé avec succès");
                }
                else
                {
                    onResult?.Invoke(false, "Erreur lors de la suppression d'ami");
                }
            }
        }
    }
}
