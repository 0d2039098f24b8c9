/*
 * Holds the title, description and icon elements of a notification.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class Notification : MonoBehaviour
{

    public TextMeshProUGUI Title;
    public TextMeshProUGUI Description;
    public Image Icon;

}
