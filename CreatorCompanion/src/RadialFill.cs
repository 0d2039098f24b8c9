/*
 * Each frame, grows an Image's fillAmount by Speed per second and shows it as a rounded
 * percentage. When restart is set, the fill loops back to zero after it is full.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RadialFill : MonoBehaviour
{
    public float Speed = 2f;
    public bool restart = true;
    public Image fillImage;
    public TextMeshProUGUI percentage;

    void LateUpdate()
    {
        // fillAmount is clamped to 1, so this exact check marks a completed fill.
        if (fillImage.fillAmount == 1 && restart == true)
        {
            fillImage.fillAmount = 0;
        }

        fillImage.fillAmount = fillImage.fillAmount + Speed * Time.deltaTime;
        percentage.text = (fillImage.fillAmount * 100).ToString("0") + "%";
    }
}
