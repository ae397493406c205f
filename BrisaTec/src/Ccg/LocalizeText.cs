using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// This class is to localize text by selecting the unlocalized text to get the key instead of specifying a manual key you have to look up in the languages file.
	/// You can add this to any game object that has supported text, which is: Text, TypogenicText, TextMeshProUGUI.
	/// </summary>
	public class LocalizeText : MonoBehaviour, IRefreshText
	{
	    private string key;
	    private Text text;
	    private TypogenicText typogenicText;
	    private TextMeshProUGUI textTMP;

	    public string Key { get { return key; } set { key = value; RefreshText(); } }

	    /// <summary>
	    /// When several text components are present, the last one found sets the key, with
	    /// TextMeshProUGUI winning over TypogenicText and Text.
	    /// </summary>
	    void Start()
	    {
	        // The text shown at start is taken as the key, so the authored text must match an
	        // entry in the languages file.
	        this.text = this.GetComponent<Text>();
	        if (this.text != null)
	        {
	            this.Key = this.text.text;
	        }

	        this.typogenicText = this.GetComponent<TypogenicText>();
	        if (this.typogenicText != null)
	        {
	            this.Key = this.typogenicText.Text;
	        }

	        this.textTMP = this.GetComponent<TextMeshProUGUI>();
	        if (this.textTMP !=null)
	        {
	            this.Key = this.textTMP.text;
	        }

	        // Setting Key already refreshes; this call covers the case where no supported text
	        // component was found and the key stays null.
	        this.RefreshText();
	    }

	    public void RefreshText()
	    {
	        if (this.text != null)
	        {
	            this.text.text = Localization.Get(this.key);
	        }

	        if (this.typogenicText != null)
	        {
	            this.typogenicText.Text = Localization.Get(this.key);
	        }
			
			if (this.textTMP != null)
			{
				this.textTMP.text = Localization.Get(this.key);
			}
	    }
	}
}
