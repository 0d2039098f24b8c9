using UnityEngine;

/// <summary>
/// Spawns copies of NotificationPrefab under this object, filled with the configured text and icon.
/// </summary>
public class NotificationManager : MonoBehaviour
{   
    public GameObject NotificationPrefab;
    public string Title;
    public string Description;
    [SerialisedField] public Sprite Icon;

    Notification Notification;

    public void SpawnNotification()
    {   
        var notify = GameObject.Instantiate(NotificationPrefab, this.transform);
        Notification = notify.GetComponent<Notification>();
        Notification.Title.text = Title;
        Notification.Description.text = Description;

        // Without an icon, the method returns before setting the open trigger and before
        // scheduling removal.
        if (Icon != null)
        {
            Notification.Icon.sprite = Icon;
        }
        else
        {
            return;
        }

        notify.GetComponent<Animator>().SetTrigger("open");
        // The spawned notification is destroyed 5 seconds after opening.
        Destroy(notify,5);
    }

}
