/*
 * Drives a loading overlay through Animator triggers, and the instant variants also switch the
 * overlay's Image directly through ShowAnim or HideAnim. Hiding first asks the popup manager, if
 * one is assigned, to start showing popups.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadingScreen : MonoBehaviour {
    public static LoadingScreen Instance;
    
    public PopupManager popupManager;

    private Animator anim;
    private Image image;
    
    void Awake() {
        Instance = this;
    }
    
    public void Show(bool instantaneous = false)
    {
        // The Animator is looked up on first use, since Awake only sets the singleton.
        if (!anim) anim = GetComponent<Animator>();
        anim.SetTrigger(instantaneous ? "Instant Show" : "Show");
        if (instantaneous) ShowAnim();
    }

    public void Hide(bool instantaneous = false)
    {
        if (popupManager) {
            popupManager.StartShowingPopup();
        }
        if (!anim) anim = GetComponent<Animator>();
        anim.SetTrigger(instantaneous ? "Instant Hide" : "Hide");
        if (instantaneous) HideAnim();
    }

    public void ShowAnim()
    {
        if (!image) image = GetComponent<Image>();
        image.enabled = true;
    }

    public void HideAnim()
    {
        if (!image) image = GetComponent<Image>();
        image.enabled = false;
    }
}
