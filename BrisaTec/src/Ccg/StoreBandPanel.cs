using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Store band panel.
	/// </summary>
	public class StoreBandPanel : XBandPanel<StoreBandPanel>
	{
		#region Public Attributes

		/// <summary>
		/// A container transform for instantiating store panels.
		/// </summary>
		public Transform Container;

		#endregion

		#region Public Methods

		/// <summary>
		/// Show the panel.
		/// </summary>
		/// <param name="immediate">
		/// Whether the panel should immediately show.
		/// </param>
		/// <param name="param">
		/// Panel paramter.
		/// </param>
		public override void Show(bool immediate = false, object param = null)
		{
			// The base panel shows first, then the store is built inside Container and receives
			// the same param.
			base.Show(immediate, param);

			// Instantiate a store panel to show if the reference was assigned.
			if (XDebug.Verify(Container != null))
				StorePanel.InstantiateAndShow(Container, true, param);
		}

		/// <summary>
		/// Hide the panel.
		/// </summary>
		/// <param name="immediate">
		/// Whether the panel should immediately hide.
		/// </param>
		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);

			// Hiding the band also closes any open store instance, so the store cannot outlive the
			// band.
			if (StorePanel.IsInstantiated)
				StorePanel.Instance.Close(true);
		}

		#endregion
	}
}
