/*
 * Stores only the latest message and writes it to the Text during Update, so a message replaced
 * before the next frame is never shown.
 */
using UnityEngine;
using UnityEngine.UI;

public class TextFieldController : MonoBehaviour
{
    [SerializeField] private Text _field;
    private string _nextMessage = null;

    public void UpdateText(string message)
    {
        _nextMessage = message;
    }

    private void Update()
    {
        if (_nextMessage == null) return;
        
        _field.text = _nextMessage;
        _nextMessage = null;
    }
}
