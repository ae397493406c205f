using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace BrisaTec.Ccg
{
	[Serializable]
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	class TwitchOverlayGameStateWrapper
	{
		public int version;
		public string data;

		private TwitchOverlayGameStateWrapper() { }

		public TwitchOverlayGameStateWrapper(int version, string data)
		{
			this.version = version;
			this.data = data;
		}
	}

	[Serializable]
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	class TwitchOverlayGameState
	{
		public TwitchOverlayGameStateScene scene;
		/// <summary>
		/// Not set by either constructor, so it stays null until assigned.
		/// </summary>
		public List<TwitchOverlayEntity>   entities;

		private TwitchOverlayGameState() { }

		public TwitchOverlayGameState(TwitchOverlayGameStateScene scene)
		{
			this.scene = scene;
		}
	}

	[Serializable]
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	class TwitchOverlayTooltip
	{
		public string   title;
		public string   description;
		public string[] values;

		/// <summary>
		/// Called with no values, params gives an empty array rather than null.
		/// </summary>
		public TwitchOverlayTooltip(string title, string description, params string[] values)
		{
			this.title = title;
			this.description = description;
			this.values = values;
		}
	}

	[Serializable]
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	class TwitchOverlayContainedEntity
	{
		public IID                        iid;
		public GUID                       guid;
		/// <summary>
		/// Left null by the constructor until a list is assigned.
		/// </summary>
		public List<TwitchOverlayTooltip> tooltips;

		private TwitchOverlayContainedEntity() { }
		public TwitchOverlayContainedEntity(IID iid, GUID guid)
		{
			this.iid = iid;
			this.guid = guid;
		}
	}
}
