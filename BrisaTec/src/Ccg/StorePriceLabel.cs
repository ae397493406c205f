/*
 * Shows a price with a currency symbol in front of it on a text element, and hides the whole
 * object when the price is zero or negative.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class StorePriceLabel : MonoBehaviour
    {
        public Text ValueText;
        public string CurrencySymbol;
        
        public void Initialize(decimal price)
        {
            if (price > decimal.Zero)
            {
                SetActive(true);
                // Default decimal formatting applies, so the current culture picks the decimal
                // separator.
                ValueText.text = CurrencySymbol + price.ToString();
            }
            else
            {
                SetActive(false);
            }
        }
        
        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }
    }
}
