/*
 * Holds references for a health indicator and writes a health number into its text when one is
 * assigned; Init only sets that first value.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
public class BurnHealthIndicator : MonoBehaviour
{
    public RectTransform HitZone;
    public ManaBarDropZone DropZone;
    public TypogenicText healthText;
    public Animator Animator;

    public void Init(int health)
    {
        SetHealthText(health);
    }

    public void SetHealthText(int health)
    {
        if (healthText != null)
        {
            healthText.Text = health.ToString();
        }
    }
}
}
