/*
 * Implements a clickable on/off toggle that switches a label between two strings and tints a
 * graphic. Each state has its own normal colour and hover colour.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class CustomToggle : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    public bool isOn;
    
    [Space]
    public TextMeshProUGUI targetText;
    public string onText, offText;

    [Space]
    public Image targetGraphic;
    public Color onColor, hoverOnColor, offColor, hoverOffColor;

    void Start()
    {
        targetText.text = isOn ? onText : offText;
        targetGraphic.color = isOn ? onColor : offColor;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        targetGraphic.color = isOn ? hoverOnColor : hoverOffColor;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        targetGraphic.color = isOn ? onColor : offColor;
    }

    void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
    {
        // After the flip the normal colour is applied, not the hover one, so the hover tint comes
        // back only on the next pointer enter.
        isOn = !isOn;
        targetText.text = isOn ? onText : offText;
        targetGraphic.color = isOn ? onColor : offColor;
    }
}
