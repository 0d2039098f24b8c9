/*
 * Forwards clicks on overallButton to any OnViewClicked subscriber and calls Show(true) once the
 * component starts.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.UI;
using VRC.Core;
using VRC.PackageManagement.FSM;

public class FooterView: StateViewBase
{
    public TextFieldController readout;
    public Button overallButton;

    public Action OnViewClicked;

    void Start()
    {
        overallButton.onClick.AddListener(ButtonClickHandler);
        Show(true);
    }

    void ButtonClickHandler()
    {
        OnViewClicked?.Invoke();
    }

    void OnDestroy()
    {
        // Detaches the handler added in Start, so the button keeps no reference to this destroyed
        // component.
        overallButton.onClick.RemoveListener(ButtonClickHandler);
    }
}
