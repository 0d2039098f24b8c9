/*
 * Switches this object's Animator between "active" and "disable" for a TMP input field, and shows
 * the Trigger object while the field is clicked. Update keeps "active" while there is text and
 * plays "disable" when the field is empty and no click is pending. OnPointerClick sets that
 * pending click and FieldTrigger clears it.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;

public class InputFieldAnimation : MonoBehaviour, IPointerClickHandler
{
    public GameObject Trigger;
    TMP_InputField inputText;
    bool clicked;

    // Start is called before the first frame update
    void Start()
    {
        // Update reads inputText every frame, so this object needs a TMP_InputField, or Update
        // throws.
        inputText = this.gameObject.GetComponent<TMP_InputField>();
    }

    // Update is called once per frame
    void Update()
    {
        if (inputText.text != "")
        {
            this.gameObject.GetComponent<Animator>().Play("active"); 
        }
        else if (clicked == false)
        {
            this.gameObject.GetComponent<Animator>().Play("disable");
        }
    }

    public void FieldTrigger()
    {
        if (inputText.text != "")
        {
            Trigger.SetActive(false);
            clicked = false;
        }
        else
        {
            this.gameObject.GetComponent<Animator>().Play("disable");
            Trigger.SetActive(false);
            clicked = false;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        clicked = true;
        this.gameObject.GetComponent<Animator>().Play("active");
        Trigger.SetActive(true);
    }
    
  

}
