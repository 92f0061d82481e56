/*
 * Runs the launcher's account flow. Once a ping completes, OnPingFinished hides every account menu
 * and then either signs in with a stored hash or shows the not-connected menu. The login and
 * registration forms build a hash from the credentials and fetch the account as JSON through
 * AccountManager. On success the account is cached in AccountManager.clientAccount and the
 * connected menu is shown. Every successful sign-in then downloads the friends list, which
 * DisplayFriends rebuilds as prefab rows whose buttons remove a friend and fetch the list again.
 * Progress lines on GameManager report the profile and friends steps as pending, done or failed.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class LoginManager : MonoBehaviour
{
    //
    // Fields
    // -------------------------------------------------------------------------
    public static LoginManager Instance;

    [Header("References")]
    public GameObject connectedMenu;
    /// <summary>
    /// Every label here receives the same text from DisplayUsername: either the account name or the
    /// not-connected placeholder.
    /// </summary>
    public TMP_Text[] usernameDisplays;
    [Space(5)]
    public Transform friendsContainer;
    public GameObject friendPrefab;
    public TMP_InputField friendUsernameInput;

    [Space(10)]
    public GameObject notConnectedMenu;
    
    [Space(10)]
    public GameObject loginMenu;
    public TMP_InputField loginUsernameInput;
    public TMP_InputField loginPasswordInput;
    public TMP_Text loginErrorText;

    [Space(10)]
    public GameObject registerMenu;
    public TMP_InputField registerUsernameInput;
    public TMP_InputField registerPasswordInput;
    public TMP_InputField registerConfirmPasswordInput;
    public TMP_Text registerErrorText;




    //
    // Messages
    // -------------------------------------------------------------------------
    
    /// <summary>
    /// Event function Awake is called when the script instance is being loaded.
    /// </summary>
    private void Awake()
    {
        // Assigned in Awake so other scripts can reach this manager from their Start or later.
        Instance = this;
    }




    //
    // Main Methods
    // -------------------------------------------------------------------------
    public void OnPingFinished()
    {
        // Marks the profile step as started (0 of 1) before either branch below resolves it.
        GameManager.Instance.SetProgressText(
            GameManager.Instance.profilConnexionText, 0, 1, "connexion au profile");

        // All four account menus are hidden first, so only the menu chosen below or by AutoLogin
        // ends up visible.
        connectedMenu.SetActive(false);
        notConnectedMenu.SetActive(false);
        loginMenu.SetActive(false);
        registerMenu.SetActive(false);

        var hashCode = AccountManager.LoadHashCode();
        // Login stores the hash after a successful sign-in. When a hash is found, AutoLogin reuses
        // it instead of asking for credentials.
        if (!string.IsNullOrEmpty(hashCode))
        {
            GameManager.Instance.SetProgressText(
                GameManager.Instance.friendsDownloadText, 0, 1, "récupération des amis");
            StartCoroutine(AutoLogin(hashCode));
        }
        else
        {
            // Without a hash, both progress steps are closed as failed at once, because no friends
            // request is made on this path.
            GameManager.Instance.SetProgressText(
                GameManager.Instance.profilConnexionText, 1, 1, "connexion au profile <b>(échouée)</b>");
            DisplayUsername("<i>Non connecté</i>");
            notConnectedMenu.SetActive(true);
            GameManager.Instance.SetProgressText(
                GameManager.Instance.friendsDownloadText, 1, 1, "récupération des amis <b>(échouée)</b>");
        }
    }



    
    public void OnLoginButtonPressed()
    {
        notConnectedMenu.SetActive(false);
        loginMenu.SetActive(true);
        // Clears any error left over from an earlier attempt.
        loginErrorText.text = "";
    }
    
    
    public void OnRegisterButtonPressed()
    {
        notConnectedMenu.SetActive(false);
        registerMenu.SetActive(true);
        registerErrorText.text = "";
    }




    public void OnLoginSubmitButtonPressed()
    {
        var username = loginUsernameInput.text;
        var password = loginPasswordInput.text;
        
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            loginErrorText.text = "Please enter both username and password.";
        }
        else
        {
            StartCoroutine(Login(username, password));
        }
    }

    
    
    
    public void OnLoginBackButtonPressed()
    {
        loginMenu.SetActive(false);
        notConnectedMenu.SetActive(true);
    }



    public void OnDisconnectButtonPressed()
    {
        // Overwrites the stored hash with an empty string and drops the cached account, undoing
        // what Login saved.
        AccountManager.SaveHashCode("");
        AccountManager.clientAccount = null;
        DisplayUsername("<i>Non connecté</i>");
        
        connectedMenu.SetActive(false);
        notConnectedMenu.SetActive(true);
    }



    /// <summary>
    /// The account lookup is keyed only by the hash built from the username and password. The form
    /// text itself is not sent to GetAccount.
    /// </summary>
    private IEnumerator Login(string username, string password)
    {
        loginErrorText.text = "Logging in...";
        
        // Hash the username and password
        var hashCode = AccountManager.GenerateHashCode(username, password);
        
        // Check if the account exists
        yield return StartCoroutine(AccountManager.GetAccount(hashCode, accountInfo =>
        {
            // A response counts as an account only when it is non-empty, contains no "data":null
            // and parses to data with a non-empty username. For example, {"data":null} fails here,
            // and data whose username is empty fails the next check.
            if (!string.IsNullOrEmpty(accountInfo) && !accountInfo.Contains("\"data\":null"))
            {
                AccountManager.clientAccount = JsonUtility.FromJson<AccountData>(accountInfo).data;
                
                if (!string.IsNullOrEmpty(AccountManager.clientAccount.username))
                {
                    // Saving the hash is what lets the next OnPingFinished take the automatic
                    // sign-in branch.
                    AccountManager.SaveHashCode(hashCode);
                    DisplayUsername(AccountManager.clientAccount.username);
                    
                    loginMenu.SetActive(false);
                    registerMenu.SetActive(false);
                    connectedMenu.SetActive(true);
                    
                    StartCoroutine(GetFriends());
                    // Returning skips the error message below, which every failing path reaches.
                    return;
                }
            }
            
            StartCoroutine(GetFriends());
            
            loginErrorText.text = "Nom d'utilisateur ou mot de passe incorrect";
        }));
    }






    public void OnRegisterSubmitButtonPressed()
    {
        var username = registerUsernameInput.text;
        var password = registerPasswordInput.text;
        var confirmPassword = registerConfirmPasswordInput.text;
        
        // Empty fields are checked before the password match, so two blank passwords report the
        // missing-field message rather than a mismatch.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            registerErrorText.text = "Veuillez entrer un nom d'utilisateur et un mot de passe";
        }
        else if (password != confirmPassword)
        {
            registerErrorText.text = "Les deux mots de passe ne correspondent pas";
        }
        else
        {
            StartCoroutine(Register(username, password));
        }
    }
    
    public void OnRegisterBackButtonPressed()
    {
        registerMenu.SetActive(false);
        notConnectedMenu.SetActive(true);
    }
    
    private IEnumerator Register(string username, string password)
    {
        registerErrorText.text = "Registering...";

        // Hash the username and password
        var hashCode = AccountManager.GenerateHashCode(username, password);
        
        // Attempt to create the account
        yield return StartCoroutine(AccountManager.CreateAccount(username, password, hashCode, (success, message) =>
        {
            if (success)
            {
                // After a successful creation, the same credentials go through Login, which
                // rebuilds the hash, loads the new account and switches menus. On failure, the
                // message from CreateAccount is shown as is.
                StartCoroutine(Login(username, password));
            }
            else
            {
                registerErrorText.text = message;
            }
        }));
    }

    /// <summary>
    /// Applies the same acceptance test as Login but does not save the hash again, since it was
    /// loaded from storage.
    /// </summary>
    private IEnumerator AutoLogin(string hashCode)
    {
        yield return StartCoroutine(AccountManager.GetAccount(hashCode, accountInfo =>
        {
            if (!string.IsNullOrEmpty(accountInfo) && !accountInfo.Contains("\"data\":null"))
            {
                AccountManager.clientAccount = JsonUtility.FromJson<AccountData>(accountInfo).data;
                
                if (!string.IsNullOrEmpty(AccountManager.clientAccount.username))
                {
                    // Closes the profile step as succeeded. The friends step stays pending until
                    // GetFriends resolves it.
                    GameManager.Instance.SetProgressText(
                        GameManager.Instance.profilConnexionText, 1, 1, "connexion au profil");
                    DisplayUsername(AccountManager.clientAccount.username);
                    connectedMenu.SetActive(true);
                    
                    StartCoroutine(GetFriends());
                    return;
                }
            }
            
            GameManager.Instance.SetProgressText(
                GameManager.Instance.profilConnexionText, 1, 1, "connexion au profile <b>(échouée)</b>");
            DisplayUsername("<i>Non connecté</i>");
            notConnectedMenu.SetActive(true);
            StartCoroutine(GetFriends());
        }));
    }

    
    
    
    /// <summary>
    /// Only a response that parses with a non-null data array counts as success, and that path
    /// returns early. A null response, a missing data array or a parse exception each show an empty
    /// list and fall through to the failed progress text.
    /// </summary>
    private IEnumerator GetFriends()
    {
        yield return StartCoroutine(AccountManager.GetFriends(accountInfo =>
        {
            if (accountInfo != null)
            {
                try
                {
                    var friendsData = JsonUtility.FromJson<FriendsData>(accountInfo);
                    if (friendsData != null && friendsData.data != null)
                    {
                        GameManager.Instance.SetProgressText(
                            GameManager.Instance.friendsDownloadText, 1, 1, "récupération des amis");
                        DisplayFriends(friendsData.data);
                        return;
                    }
                    else
                    {
                        Debug.Log("No friends data found.");
                        DisplayFriends(new string[] { });
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError("Failed to parse friends data: " + ex.Message);
                    DisplayFriends(new string[] { });
                }
            }
            else
            {
                Debug.LogError("Failed to retrieve friends.");
                DisplayFriends(new string[] { });
            }
            GameManager.Instance.SetProgressText(
                GameManager.Instance.friendsDownloadText, 1, 1, "récupération des amis <b>(échouée)</b>");
        }));
    }




    /// <summary>
    /// Display the username in the menu.
    /// </summary>
    /// <param name="username"><c>string</c> username to display.</param>
    private void DisplayUsername(string username)
    {
        foreach(var usernameDisplay in usernameDisplays)
            usernameDisplay.text = username;
    }
    
    
    
    /// <summary>
    /// Display the friends in the menu.
    /// </summary>
    /// <param name="friends"><c>string[]</c> friends usernames to display.</param>
    private void DisplayFriends(string[] friends)
    {
        // Clear the existing friends display
        foreach (Transform child in friendsContainer)
        {
            // Destroy is deferred to the end of the frame, so the old rows still exist while the
            // new ones are added below.
            Destroy(child.gameObject);
        }

        // Add new friends to display
        foreach (var friend in friends)
        {
            var friendObject = Instantiate(friendPrefab, friendsContainer);
            // The true argument lets the text and the button be found even on inactive children of
            // the prefab.
            friendObject.GetComponentInChildren<TMP_Text>(true).text = friend;
            // Each button captures its own loop variable, so pressing it removes the friend of
            // that row.
            friendObject.GetComponentInChildren<Button>(true).onClick.AddListener(() => RemoveFriend(friend));
        }
    }

    private void RemoveFriend(string friendUsername)
    {
        // Both callback arguments are ignored; the list is fetched again whatever the outcome.
        StartCoroutine(AccountManager.RemoveFriend(friendUsername, (_, _) => { StartCoroutine(GetFriends()); }));
    }

    public void AddFriend()
    {
        // The input text is sent as typed, and as with RemoveFriend the list is fetched again
        // whatever the result.
        StartCoroutine(AccountManager.AddFriend(friendUsernameInput.text, (_, _) => { StartCoroutine(GetFriends()); }));
    }
}
