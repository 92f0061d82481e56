using UnityEngine;

/// <summary>
/// Keeps the last network error and its messages across scene loads, so that the error screen can
/// read them once it has loaded.
/// </summary>
public class ErrorData : MonoBehaviour
{
    public static ErrorData Instance;

    public string networkError;
    public string[] errorMessages;

    private void Awake()
    {
        // The instance from the first load lives on; a later MainMenu's copy is dropped.
        if (Instance)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }
}
