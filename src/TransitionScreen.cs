using UnityEngine;

/// <summary>
/// Target of the transition animation's events: first the menu swap, then hiding itself.
/// </summary>
public class TransitionScreen : MonoBehaviour
{
    public MenuManager menuManager;
    
    /// <summary>
    /// Called at the end of the animation to open the desired menu.
    /// </summary>
    public void SwitchMenu()
    {
        menuManager.SwitchMenu();
    }
    
    /// <summary>
    /// Called at the end of the animation to hide the transition screen.
    /// </summary>
    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
