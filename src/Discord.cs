/*
 * Posts bug reports to a Discord webhook as one red embed. BugReport copies the message arrays and
 * starts IBugReport on ErrorData.Instance, because a static class has no StartCoroutine of its
 * own. The coroutine turns rich-text tags into Markdown and adds two fields per message. It then
 * posts the JSON, logs the outcome and calls onCompleted.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;
using System.Linq;
using System;

public static class Discord
{
    // Infos Webhook bug repport
    private const string url = "https://discord.com/api/webhooks/WEBHOOK_ID/WEBHOOK_TOKEN";

    /// <summary>
    /// The lowercase property names serialize as the embed field names Discord expects.
    /// </summary>
    [System.Serializable]
    public class Embed
    {
        public string title { get; set; }
        public int color { get; set; }
        public List<EmbedField> fields { get; set; }
        public EmbedFooter footer { get; set; }
    }

    [System.Serializable]
    public class EmbedField
    {
        public string name { get; set; }
        public string value { get; set; }
        public bool inline { get; set; }
    }

    [System.Serializable]
    public class EmbedFooter
    {
        public string text { get; set; }
    }

    /// <summary>
    /// Opening and closing tags map to the same Markdown marker, because each pair is applied as a
    /// plain text replacement.
    /// </summary>
    private static readonly Dictionary<string, string> DiscordFormat = new Dictionary<string, string>
    {
        { "<b>", "**" },
        { "</b>", "**" },
        { "<i>", "*" },
        { "</i>", "*" },
        { "<u>", "__" },
        { "</u>", "__" }
    };

    /// <summary>
    /// Send a report to discord of all game logs and bug
    /// </summary>
    public static void BugReport(string[][] messages, Action onCompleted)
    {
        // Fix error on cashed coroutine
        string[][] messagesCopy = new string[messages.Length][];
        // Copies each inner array because IBugReport overwrites elements in place, which would
        // otherwise change the caller's arrays.
        for (int i = 0; i < messages.Length; i++)
        {
            messagesCopy[i] = new string[messages[i].Length];
            Array.Copy(messages[i], messagesCopy[i], messages[i].Length);
        }

        // Needs ErrorData.Instance to exist, since the coroutine runs on that object.
        ErrorData.Instance.StartCoroutine(IBugReport(messagesCopy, onCompleted));
    }

    /// <summary>
    /// Automatican discord bug reporter
    /// </summary>
    /// <param name="messages"></param>
    /// <returns></returns>
    private static IEnumerator IBugReport(string[][] messages, Action onCompleted)
    {
        // Rewrites each element of the copied arrays in place with its Markdown form.
        foreach (var array in messages)
        {
            for (int i = 0; i < array.Length; i++)
            {
                // Apply discord format to each message part
                array[i] = ApplyDiscordFormat(array[i]);
            }
        }

        // Creating an embed
        var embed = new Embed
        {
            title = "Auto Bug Report",
            color = 0xFF0000, // Red color
            fields = new List<EmbedField>(),
            footer = new EmbedFooter
            {
                text = $"Error time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}"
            }
        };


        // Adding errors to the embed
        foreach (var message in messages)
        {
            // A separator field comes before each message, so n messages yield 2n fields.
            embed.fields.Add(new EmbedField
            {
                name = "",
                value = "──────────────────────────────", // Separator
                inline = false
            });

            // For {"Crash", "a", "b"} the field is named "Crash" with the value "a\nb"; an empty
            // inner array throws here on message[0].
            embed.fields.Add(new EmbedField
            {
                name = message[0],
                value = string.Join("\n", WithoutHeader(message)),
                inline = false
            });
        }

        // Create the payload for the webhook
        var payload = new
        {
            embeds = new[] { embed }
        };

        // The embed goes inside an embeds array, the payload shape the webhook accepts.
        string json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);

        // Send the message to the Discord webhook
        using UnityWebRequest www = new UnityWebRequest(url, "POST");
        // With a using declaration, the request is disposed when the coroutine finishes.
        byte[] jsonToSend = new System.Text.UTF8Encoding().GetBytes(json);
        www.uploadHandler = new UploadHandlerRaw(jsonToSend);
        www.downloadHandler = new DownloadHandlerBuffer();
        www.SetRequestHeader("Content-Type", "application/json");

        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
        {
            Debug.LogError("Erreur en envoyant le message à Discord : " + www.error);
        }
        else if(www.responseCode != 204)
        {
            // Any status other than 204 No Content is logged as an error together with the
            // response body.
            Debug.LogError("Erreur en envoyant le message à Discord : " + www.downloadHandler.text);
        }
        else if (!Debug.isDebugBuild)
        {
            // The success line is logged only in non-debug builds.
            Debug.Log("Message envoyé à Discord avec succès !");
        }

        // Runs after every outcome, success or failure alike.
        onCompleted?.Invoke();
    }

    /// <summary>
    /// For example, "&lt;b&gt;Crash&lt;/b&gt;" becomes "**Crash**".
    /// </summary>
    private static string ApplyDiscordFormat(string input)
    {
        foreach (var formatPair in DiscordFormat)
            input = input.Replace(formatPair.Key, formatPair.Value);

        return input;
    }

    private static string[] WithoutHeader(string[] message)
    {
        // A single-element message yields an empty array, so the field value becomes an empty
        // string.
        var newMessage = new string[message.Length - 1];
        Array.Copy(message, 1, newMessage, 0, message.Length - 1);

        return newMessage;
    }

}
