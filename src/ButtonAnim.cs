/*
 * Animates a UI button every frame. The pointer handlers set isOver, which drives the text's font
 * size and the image's scale toward hover or rest values. SetInteraction sets isActive, which
 * fades the text and button colors toward a normal or dimmed look. Each Lerp moves a share of the
 * remaining gap per frame, so values ease in and never overshoot.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonAnim : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// The x value is used at rest and the y value on hover.
    /// </summary>
    public Vector2 lerpMinMaxText;
    public Vector2 lerpMinMaxImage;

    [Space(10f)]
    public Button button;
    public TMP_Text text;
    public Image image;

    [Space(10f)]
    public float lerpSpeed = 10f;

    private bool isOver;
    /// <summary>
    /// Starts true, so the button shows its normal look until SetInteraction(false) is called.
    /// </summary>
    private bool isActive = true;

    public void SetInteraction(bool newActive)
    {
        isActive = newActive;
        button.interactable = newActive;
    }

    private Image buttonImage;

    private Color startButtonColor;

    private void Start()
    {
        // Caches the button's starting tint so an inactive button can fade back to it when
        // reactivated.
        buttonImage = button.GetComponent<Image>();

        if(buttonImage)
        {
            startButtonColor = buttonImage.color;
        }
    }

    private void Update()
    {
        if(text != null)
        {
            // With lerpSpeed 10 at 60 fps, t is about 0.16, so a size moving from 20 toward 24
            // reaches about 20.64 in one frame; Lerp clamps t, so frames longer than 0.1 s snap
            // straight to the target.
            text.fontSize = Mathf.Lerp(text.fontSize, isOver ? lerpMinMaxText.y : lerpMinMaxText.x, Time.deltaTime * lerpSpeed);
            text.color = Color.Lerp(text.color, isActive ? Color.white : new Color(1f,1f,1f, 0.1f), Time.deltaTime * lerpSpeed);

            // Sits inside the text check, so the button's tint only changes when text is assigned.
            if (buttonImage)
            {
                buttonImage.color = Color.Lerp(buttonImage.color, isActive ? startButtonColor : new Color(0f, 0f, 0f, 1f), Time.deltaTime * lerpSpeed);
            }
        }
        
        if(image != null)
        {
            var targetScale = isOver ? Vector3.one * lerpMinMaxImage.y : Vector3.one * lerpMinMaxImage.x;

            image.rectTransform.localScale = Vector3.Lerp(image.rectTransform.localScale, targetScale, Time.deltaTime * lerpSpeed);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        isOver = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isOver = false;
    }
}
