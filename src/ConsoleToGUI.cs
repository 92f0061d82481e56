/*
 * Mirrors every Unity log message into an on-screen label that F1 shows or hides. HandleLogMessage
 * is subscribed in OnEnable and removed in OnDisable. Each message is queued and logText is
 * rebuilt from the whole queue, which OnGUI draws while visible.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;
using PimDeWitte.UnityMainThreadDispatcher;

public class ConsoleToGUI : MonoBehaviour
{
    private string logText = "";
    private readonly Queue logQueue = new Queue();
    private bool showGUI = false; // Variable pour contrôler l'affichage de l'UI

    void OnEnable()
    {
        Application.logMessageReceived += HandleLogMessage;
    }

    void OnDisable()
    {
        Application.logMessageReceived -= HandleLogMessage;
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F1))
        {
            showGUI = !showGUI; // Inverse l'état de showGUI quand F1 est pressé
        }
    }

    private void HandleLogMessage(string message, string stackTrace, LogType logType)
    {
        string newMessage = "\n [" + logType + "] : " + message;
        logQueue.Enqueue(newMessage);

        // Only exceptions add their stack trace; errors, warnings and asserts add just the message
        // line.
        if (logType == LogType.Exception)
        {
            string newError = "\n" + stackTrace;
            logQueue.Enqueue(newError);
        }

        // Rebuilds the full text from every queued entry, in arrival order, on each new message.
        logText = string.Empty;
        foreach (string mess in logQueue)
        {
            logText += mess;
        }
    }

    void OnGUI()
    {
        if (showGUI) // Affiche l'UI seulement si showGUI est true
        {
            // GUILayout draws this on every GUI pass while showGUI is true.
            GUILayout.Label(logText);
        }
    }

}
