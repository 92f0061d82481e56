/*
 * One progress row: SetProgress stores a 0–100 target and shows it rounded (42.6 appears as "43"),
 * and Update eases the slider toward that target each frame at lerpSpeed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DownloadDataLink : MonoBehaviour
{
    [Space(10)]
    public float lerpSpeed;
    
    [HideInInspector]
    public float targetValue;
    
    [Space(10)]
    public Image   downloadGameImage;
    public Slider  downloadSlider;
    public TMP_Text downloadGameName;
    public TMP_Text downloadText;

    private void Update()
    {
        downloadSlider.value = Mathf.Lerp(downloadSlider.value, targetValue, lerpSpeed * Time.deltaTime);
    }

    public void SetProgress(float value)
    {
        targetValue = value;
        downloadText.text = Mathf.RoundToInt(value).ToString();
    }
}
