/*
 * Links a slider to a background image's alpha: the slider starts at the current alpha, and each
 * change rewrites only alpha, keeping the colour.
 */
using UnityEngine;
using UnityEngine.UI;

public class XTransparencySlider : MonoBehaviour
{
    public Slider m_Slider;
    public Image m_Background;

    public void Awake()
    {
        m_Slider.onValueChanged.AddListener(OnSliderValueChanged);
        m_Slider.value = m_Background.color.a;
    }

    private void OnSliderValueChanged(float value)
    {
        m_Background.color = new(m_Background.color.r, m_Background.color.g, m_Background.color.b, value);
    }

    public void OnDestroy()
    {
        m_Slider.onValueChanged.RemoveListener(OnSliderValueChanged);
    }
}
