/*
 * Listens on loopback port 5000 for short messages from local processes and turns each
 * start/<game> message into a popup. A background thread accepts connections and hands each client
 * to the thread pool, which reads one message, closes the socket and passes the text on. The popup
 * is queued through UnityMainThreadDispatcher so that PopupManager runs on Unity's main thread.
 * OnApplicationQuit clears isRunning and stops the listener, so the blocked accept ends and the
 * thread can be joined.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PimDeWitte.UnityMainThreadDispatcher;
using UnityEngine;

public class TcpServer : MonoBehaviour
{
    public PopupManager popupManager;
    private TcpListener listener;
    private Thread listenerThread;
    /// <summary>
    /// volatile so that the listener thread sees the flag cleared by OnApplicationQuit on the main
    /// thread.
    /// </summary>
    private volatile bool isRunning = true;



    private void Start()
    {
        try
        {
            Debug.Log("Initialisation du serveur...");
            listenerThread = new Thread(ListenForClients)
            {
                IsBackground = true // S'assure que le thread s'arrête avec l'application
            };
            listenerThread.Start();
            Debug.Log($"Serveur TCP démarré sur IP : {IPAddress.Loopback} et port : 5000");
        }
        catch (Exception e)
        {
            Debug.LogError($"Erreur lors de l'initialisation du serveur : {e.Message}");
        }
    }

    private void OnApplicationQuit()
    {
        try
        {
            Debug.Log("Fermeture du serveur...");
            isRunning = false;

            // Fermer manuellement le TcpListener
            listener?.Stop();

            // Attendre que le thread se termine
            if (listenerThread is { IsAlive: true })
            {
                // Stopping the listener first ends the blocked AcceptTcpClient call; without that,
                // Join would wait for another connection.
                listenerThread.Join();
            }

            Debug.Log("Thread du serveur arrêté proprement.");
        }
        catch (Exception e)
        {
            Debug.LogError($"Erreur lors de la fermeture du serveur : {e.Message}");
        }
    }

    private void ListenForClients()
    {
        try
        {
            // Created on the listener thread, so OnApplicationQuit may still find it null, and the
            // null-conditional Stop then does nothing.
            listener = new TcpListener(IPAddress.Loopback, 5000);
            listener.Start();
            Debug.Log("En attente de connexions clients...");

            while (isRunning)
            {
                // Accepter une connexion entrante
                var client = listener.AcceptTcpClient();

                // Vérifier si l'arrêt a été demandé entre l'acceptation et le lancement du traitement
                if (!isRunning) break;

                Debug.Log($"Nouvelle connexion client acceptée : {client.Client.RemoteEndPoint}");

                // Handle the client communication in a separate thread
                ThreadPool.QueueUserWorkItem(HandleClientComm, client);
            }
        }
        catch (SocketException se)
        {
            // Ignorer l'exception si l'arrêt est en cours
            Debug.Log($"Arrêt du serveur en cours (SocketException) : {se.Message}");
        }
        catch (Exception e)
        {
            Debug.LogError($"Erreur dans ListenForClients : {e.Message}");
        }
    }
    
    private void HandleClientComm(object clientObj)
    {
        var client = (TcpClient)clientObj;
        try
        {
            var stream = client.GetStream();
            
            // Read data from the client
            Debug.Log("Lecture des données depuis le client...");
            var buffer = new byte[1024];
            // A single Read of at most 1024 bytes. A longer message, or one split across packets,
            // is cut at whatever arrived first.
            var bytesRead = stream.Read(buffer, 0, buffer.Length);
            
            if (bytesRead > 0)
            {
                var receivedData = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                Debug.Log($"Message reçu du client : {receivedData}");

                // Add popup logic on the main thread
                AddPopupOnMainThread(receivedData);
            }
            else
            {
                Debug.LogWarning("Aucune donnée reçue du client.");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Erreur lors de la gestion du client : {e.Message}");
        }
        finally
        {
            Debug.Log("Fermeture de la connexion client.");
            client.Close(); // Ensure the client connection is always closed
        }
    }

    private void AddPopupOnMainThread(string message)
    {
        try
        {
            // Parse the game interface name
            string[] parts = message.Split("/", StringSplitOptions.None);
            // For "start/chess", parts is [start, chess] and the popup gets chess. Extra segments,
            // as in "start/chess/x", are ignored, and "start" alone is rejected here.
            if (parts.Length > 1 && parts[0] == "start")
            {
                Debug.Log($"Ajout d'un popup pour le jeu : {parts[1]}");
                // Execute popup addition on the main thread
                UnityMainThreadDispatcher.Instance().Enqueue(() => popupManager.AddPopup(parts[1]));
            }
            else
            {
                Debug.LogWarning($"Message reçu dans un format inattendu : {message}");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Erreur lors de l'ajout du popup : {e.Message}");
        }
    }
}
