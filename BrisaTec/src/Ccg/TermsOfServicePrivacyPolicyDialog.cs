using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Terms of service page for guest account creation.
	/// </summary>
	public class TermsOfServicePrivacyPolicyDialog : XPanel
	{
		#region Public Attributes

		/// <summary>
		/// Terms of service button.
		/// </summary>
		public ProxyButton TermsOfService;

		/// <summary>
		/// Privacy policy button.
		/// </summary>
		public ProxyButton PrivacyPolicy;

		/// <summary>
		/// Back button.
		/// </summary>
		public ProxyButton BackButton;

		/// <summary>
		/// Agree button.
		/// </summary>
		public ProxyButton AgreeButton;

		#endregion

		#region Unity Messages

		/// <summary>
		/// Initializes the component when the game starts.
		/// </summary>
		protected override void Start()
		{
			base.Start();

			// Both legal links are built from the site configuration at start, so the buttons open
			// the current site's pages.
			var tosUrl = SiteConfig.Instance.GetWebsiteUrl("/Legal/TermsOfService");
			ProxyButton.VerifySetOpenUrl(TermsOfService, tosUrl);

			var ppUrl = SiteConfig.Instance.GetWebsiteUrl("/Legal/PrivacyPolicy");
			ProxyButton.VerifySetOpenUrl(PrivacyPolicy, ppUrl);

			ProxyButton.VerifySetButtonClickHandler(BackButton, onBackButtonClicked);
			ProxyButton.VerifySetButtonClickHandler(AgreeButton, onAgreeButtonClicked);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Called when the back button is clicked.
		/// </summary>
		private void onBackButtonClicked()
		{
			// Back pops this dialog and returns to the login-or-guest choice, without creating an
			// account.
			MainMenu2.Instance.PopPanel(EPanel.TermsOfServicePrivacyPolicy);
			MainMenu2.Instance.ShowPanel(EPanel.LoginOrContinueAsGuest);
		}

		/// <summary>
		/// Called when the agree button is clicked.
		/// </summary>
		private void onAgreeButtonClicked()
		{
			MainMenu2.Instance.PopPanel(EPanel.TermsOfServicePrivacyPolicy);
			// Guest account creation starts only after the dialog has been popped, so it happens
			// only once the user agrees.
			MainMenu2.Instance.CreateAndLoginToGuestAccount();
		}

		#endregion
	}
}
