// Stand-in for the game's SplitDialog (Valheim, not served by any registry): asks how many items of a
// stack to take, 1..the limit. The amount starts at half the limit; the "Less" and "More" buttons step
// it, typed digits set it (InventoryGui), "Ok" raises SplitAccepted and "Cancel" SplitCanceled.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SplitDialog : MonoBehaviour
{
    public event Action SplitAccepted;
    public event Action SplitCanceled;
    Image m_icon;
    TMP_Text m_name;
    TMP_Text m_amount;
    int m_max = 1;
    float m_value = 1f;

    public bool IsActive => gameObject.activeSelf;
    public float SliderValue => m_value;

    void Awake()
    {
        if (m_amount) return;
        GuiParts.Image(transform, "Bkg", 0f, 0f, 320f, 190f, new Color(0f, 0f, 0f, .85f), true);
        m_icon = GuiParts.Image(transform, "Icon", 20f, 20f, 64f, 64f, Color.white);
        m_name = GuiParts.Text(transform, "Name", "", 100f, 20f, 200f, 30f);
        m_amount = GuiParts.Text(transform, "Amount", "", 100f, 60f, 200f, 30f);
        GuiParts.Button(transform, "Less", "-", 20f, 100f, 40f, 30f).onClick.AddListener(() => SetValue(m_value - 1f));
        GuiParts.Button(transform, "More", "+", 260f, 100f, 40f, 30f).onClick.AddListener(() => SetValue(m_value + 1f));
        GuiParts.Button(transform, "Ok", "OK", 20f, 145f, 130f, 34f).onClick.AddListener(() => SplitAccepted?.Invoke());
        GuiParts.Button(transform, "Cancel", "Cancel", 170f, 145f, 130f, 34f).onClick.AddListener(() => SplitCanceled?.Invoke());
        Refresh();
    }

    public void SetActive(bool active) => gameObject.SetActive(active);

    public void UpdateLimits(int max)
    {
        m_max = Math.Max(1, max);
        SetValue((m_max + 1) / 2);
    }

    public void UpdateIcon(Sprite icon, string name)
    {
        if (m_icon) m_icon.sprite = icon;
        if (m_name) m_name.text = name;
    }

    /// <summary>Sets the amount, kept within 1..the limit.</summary>
    public void SetValue(float value)
    {
        m_value = Mathf.Clamp(value, 1f, m_max);
        Refresh();
    }

    void Refresh()
    {
        if (m_amount) m_amount.text = Mathf.RoundToInt(m_value) + "/" + m_max;
    }
}
