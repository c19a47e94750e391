// Stand-in for the game's UITooltip (Valheim, not served by any registry): a hover tooltip on a UI
// element. While the pointer is over the element, one copy of m_tooltipPrefab shows m_topic and
// m_text (in its "Topic" and "Text" children) at the pointer, under the element's canvas; only one
// tooltip shows at a time.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    RectTransform m_anchor;
    Vector2 m_fixedPosition;
    static UITooltip m_current;
    static GameObject m_tooltip;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        if (m_current == this && m_tooltip) Fill();
    }

    public void OnPointerEnter(PointerEventData eventData) => OnHoverStart(gameObject);

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }

    /// <summary>Shows this element's tooltip for the hovered object go (replacing any other).</summary>
    public void OnHoverStart(GameObject go)
    {
        HideTooltip();
        if (!isActiveAndEnabled || !m_tooltipPrefab || string.IsNullOrEmpty(m_topic) && string.IsNullOrEmpty(m_text)) return;
        var canvas = GetComponentInParent<Canvas>();
        m_current = this;
        m_tooltip = Instantiate(m_tooltipPrefab, canvas ? canvas.transform : transform.root);
        m_tooltip.SetActive(true);
        m_tooltip.transform.position = m_anchor ? m_anchor.position + (Vector3)m_fixedPosition : (Vector3)ZInput.pointerPosition;
        Fill();
    }

    void Fill()
    {
        foreach (var label in m_tooltip.GetComponentsInChildren<TMP_Text>(true))
            if (label.name == "Topic") label.text = Localization.instance.Localize(m_topic);
            else if (label.name == "Text") label.text = Localization.instance.Localize(m_text);
    }

    public static void HideTooltip()
    {
        if (m_tooltip) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}
