using UnityEngine;

public class CommandLineHandler : MonoBehaviour
{
    public PopupManager popupManager;

    void Start()
    {
        // args[0] is the executable path, so the command is args[1], and any further arguments are
        // ignored.
        string[] args = System.Environment.GetCommandLineArgs(); // Récupérer les arguments
        Debug.Log("Arguments de ligne de commande : " + string.Join(", ", args));

        // Vérifier s'il y a des arguments autres que le nom de l'exécutable
        if (args.Length > 1)
        {
            string command = args[1]; // Premier argument capté comme commande
            Debug.Log("Argument reçu : " + command);

            ParseAndHandleCommand(command); // Analyser et exécuter la commande
        }
        else
        {
            Debug.Log("Aucun argument reçu.");
        }
    }

    // Méthode pour analyser et gérer la commande
    private void ParseAndHandleCommand(string command)
    {
        // Vérifier si la commande commence par "darklauncher://"
        if (!command.StartsWith("darklauncher://"))
        {
            Debug.Log("Commande invalide : " + command);
            return;
        }

        // Supprimer le préfixe de la commande
        string action = command.Substring("darklauncher://".Length);

        // Diviser la commande pour obtenir l'action et les arguments supplémentaires
        string[] parts = action.Split('/');
        if (parts.Length == 0)
        {
            Debug.Log("Commande vide après darklauncher://.");
            return;
        }

        // Gérer l'action principale
        switch (parts[0])
        {
            // Unknown actions, including an empty one, fall to the default branch and are ignored
            // without a log.
            case "start":
                // With a trailing slash ("start/"), parts[1] is an empty string and is still
                // passed on.
                if (parts.Length > 1)
                {
                    // Si un jeu est spécifié, démarrer le téléchargement
                    StartCommand(parts[1]);
                    Debug.Log("Téléchargement du jeu : " + parts[1]);
                }
                else
                {
                    Debug.Log("Aucun jeu spécifié pour le téléchargement.");
                }
                break;

            default:
                break;
        }
    }

    // Méthode pour télécharger un jeu spécifique
    private void StartCommand(string gameName)
    {
        // popupManager must be assigned in the inspector; the game name is passed through
        // unchanged.
        popupManager.AddPopup(gameName);
    }
}
