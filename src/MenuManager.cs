/*
 * Switches between menus behind a transition animation and sizes the interface canvas from the
 * high-resolution setting. OpenMenu only stores the target and fires the show trigger. The
 * animation then calls SwitchMenu through TransitionScreen, which enables the target and disables
 * every other collected menu. The canvas reference width is 2560 when highResolutionEnabled is
 * true and 1280 otherwise; it is read at Start and updated through a SettingsManager subscription.
 */
using UnityEngine;
using UnityEngine.UI;

public class MenuManager : MonoBehaviour
{
    //
    // Fields
    // -------------------------------------------------------------------------
    private static readonly int Show = Animator.StringToHash("show");
    
    [Space(10)]
    public bool fetchMenus;
    public Menu[] menus;

    [Header("References")]
    public Animator anim;
    public CanvasScaler interfaceCanvas;
    private Menu menuToOpen;



    //
    // Messages
    // -------------------------------------------------------------------------

    private void OnValidate()
    {
        // fetchMenus acts as an inspector button: ticking it fills menus with every Menu in the
        // scene, inactive ones included, and then unticks itself.
        if(!fetchMenus)
            return;
        
        menus = FindObjectsOfType<Menu>(true);
        fetchMenus = false;
    }

    
    
    private void Start()
    {
        // Load initial values
        var highResolutionEnabled = SettingsManager.Instance.GetSettingValue<bool>("highResolutionEnabled");
        // Only the width changes; the height set on the canvas is kept.
        interfaceCanvas.referenceResolution = new Vector2(highResolutionEnabled ? 2560 : 1280, 
                                                            interfaceCanvas.referenceResolution.y);
        
        // Subscribe to changes
        SettingsManager.Instance.SubscribeToSettingChange("highResolutionEnabled", OnHighResolutionEnabledChanged);
    }

    
    
    /// <summary>
    /// This function is called when the highResolutionEnabled setting changes.
    /// </summary>
    /// <param name="value">New highResolutionEnabled value.</param>
    private void OnHighResolutionEnabledChanged(object value)
    {
        interfaceCanvas.referenceResolution = new Vector2((bool)value ? 2560 : 1280, 
                                                            interfaceCanvas.referenceResolution.y);
    }



    //
    // Main Methods
    // -------------------------------------------------------------------------

    public void OpenMenu(Menu menu)
    {
        anim.gameObject.SetActive(true); // In case it was disabled
        anim.SetTrigger(Show);
        menuToOpen = menu;
    }
    
    
    public void SwitchMenu()
    {
        // A null or unlisted menuToOpen leaves every menu disabled.
        foreach(var menu in menus)
            menu.gameObject.SetActive(menu == menuToOpen);
    }
}
