/*
 * Each frame, advances a Slider by speed per second and shows its value as a rounded percentage.
 * For example, 0.456 shows as "46%". When restart is set, a full slider jumps back to zero.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LoadingBar : MonoBehaviour
{
    public float speed = 0.1f;
    public bool restart = true;
    public TextMeshProUGUI percentage;

    void LateUpdate()
    {
        // Slider.value is clamped to maxValue, so this exact equality marks the end of a cycle.
        if (this.GetComponent<Slider>().value == this.GetComponent<Slider>().maxValue && restart == true)
        {
            this.GetComponent<Slider>().value = 0;
        }

        this.GetComponent<Slider>().value = this.GetComponent<Slider>().value + speed * Time.deltaTime;
        percentage.text = (this.GetComponent<Slider>().value * 100).ToString("0") + "%";
    }
}
