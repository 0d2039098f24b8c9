using UnityEngine;

/// <summary>
/// Spawns copies of NotificationPrefab under this object, filled with the configured text and icon.
/// </summary>
public class NotificationManager : MonoBehaviour
{   
    public GameObject NotificationPrefab;
    public string Title;
    public string Description;
    [SerializeField] public Sprite Icon;

    Notification Notification;

    public void SpawnNotification()
    {   
        var notify = GameObject.Instantiate(NotificationPrefab, this.transform);
        Notification = notify.GetComponent<Notification>();
        Notification.Title.text = Title;
        Notification.Description.text = Description;

        // Without an icon, the notification still opens and is removed, only with no sprite set.
        if (Icon != null)
        {
            Notification.Icon.sprite = Icon;
        }

        notify.GetComponent<Animator>().SetTrigger("open");
        // The spawned notification is destroyed 5 seconds after opening.
        Destroy(notify,5);
    }

}
