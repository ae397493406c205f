/*
 * Cycles a credits panel endlessly through a fixed list of pages. Show builds the list once and
 * starts a coroutine that, for each page, waits, fills the title and name slots, fades in, lingers
 * and fades out; Hide and OnDestroy stop it. pageIndex, shared by the coroutine and getNextPage,
 * decides the wait before each page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class Credits : XPanel
	{
		public Text Title;
		public Text[] Names;
		public GameObject Logo;
		public GameObject Jaro;

		/// <summary>
		/// Times are in seconds; InitialAttack is the wait before the first page and after each
		/// wrap back to the start, and Rest is the gap between the other pages.
		/// </summary>
		public const float InitialAttack = 15;
		public const float DefaultLinger = 4;
		public const float ArtistLinger = 3;
		public const float ThanksLinger = 2.5f;
		public const float Rest = 1;
		public const float DefaultFade = 0.5f;

		List<Page> Pages;

		Coroutine runCreditsCoroutine;

		int pageIndex;

		/// <summary>
		/// Builds the list only while Pages is null, so repeated Show calls reuse it in the same
		/// order.
		/// </summary>
		void init()
		{
			if (Pages == null)
			{
				Pages = new List<Page>();
				Pages.Add(new Page("Created by",
					Logo, DefaultLinger, DefaultFade)); // Don't use the animation linger, but the display itself.
				Pages.Add(new Page("Programming",
					DefaultLinger,
					"Alden VARRO", "Brenna Quill"));
				Pages.Add(new Page("Programming",
					DefaultLinger,
					"Corin Tate", "Dalia Fenwick"));
				Pages.Add(new Page("Art",
					DefaultLinger,
					"Orrin", "Emil Hartsell", "Farah Linden"));
				Pages.Add(new Page("Game Design",
					DefaultLinger,
					"Gideon Pryor", "Hollis Brandt"));
				Pages.Add(new Page("Community",
					DefaultLinger,
					"Ivo 'spark' Calloway"));
				Pages.Add(new Page("Sound",
					DefaultLinger,
					"Example Sound Works",
					"Lorne Ashby"));
				Pages.Add(new Page("Sound",
					DefaultLinger,
					"Nils Okafor",
					"Petra Voss"));
				Pages.Add(new Page("Music by",
					DefaultLinger,
					"Quentin Ellery ROSS"));


				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Anselm VARGA", "Bastian Orlov", "Celia Marsh"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"DEVA Pranoto", "Eko Wirawan"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Fenton LAU", "Gerrit Holm"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"IGOR Valenko", "Hilde Strand"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"LUCA Bernardi", "Ivan Kessler", "Jonah HARLOW"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Kian Loh", "Lyle Barrett"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Gilang Pratama", "Mateo Ruiz", "Orrin"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"REMY Soto", "Nolan Pierce", "Oscar ROJAS"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Dorian Ashford", "Ezra Vance", "Kai TRAN"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Tiago Nunes", "Wade Kettner", "Milo Brenner"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Yuna PARK", "Arif Santoso"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Nadia Lestari", "Yohan Saputra"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Aku Niemi", "Oleg Sorokin", "WeiLun Zhao"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Rolf Steiner", "Marek Nowak", "Diego Ferrer"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Bima Hartono", "Sage Kwon"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Omid Karimi", "Irina Volkova"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Bram de Wit", "Jörg Weiß", "Ondřej Král"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"HaoRan Zhou", "Adi Lim"));
				Pages.Add(new Page("Featuring Art by", ArtistLinger,
					"Bruno Costa", "REN Tachibana", "and Minji Seo"));

				Pages.Add(new Page("Voiced by", ArtistLinger,
					"IVY Leung", "Reid Palmer", "Marco DELACRUZ"));
				Pages.Add(new Page("Voiced by", ArtistLinger,
					"Tessa Whitlock", "Elise TAM", "Owen Fletcher"));

				Pages.Add(new Page("Special thanks to", ThanksLinger,
					"Victor Hale", "Walt Denning"));
				Pages.Add(new Page("Special thanks to", ThanksLinger,
					"Konrad Falk", "Anton Falk", "Harold Benson"));

				Pages.Add(new Page("Game Babies", ThanksLinger,
					"Comet Quill", "Alena Králová"));

				Pages.Add(new Page("In Memory of", DefaultLinger,
					"Lena Varro"));
				Pages.Add(new Page("In Memory of", DefaultLinger,
					"Biscuit", "Pepper"));
				Pages.Add(new Page("In Memory of", DefaultLinger,
					"Mochi", "Tofu"));

				// Starting one past the end makes the first getNextPage wrap to page 0, and since
				// 36 > 0 the first page waits InitialAttack.
				pageIndex = Pages.Count;
			}
		}

		protected override void Start()
		{
			base.Start();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			MonoBehaviourUtil.SafeStopCoroutine(this, ref runCreditsCoroutine);
		}
		IEnumerator runCredits()
		{
			var fade = GetComponent<XPanelFade>();
			// Ending here leaves runCreditsCoroutine holding its value, so Show does not start
			// another run.
			if (!XDebug.Verify(fade != null && Title != null)) yield break;

			fade.Alpha = 0;

			int prev;
			while (true)
			{
				prev = getNextPage(pageIndex);

				// A lower next index means the list wrapped; from 35 to 0 the wait is 15 s, from 5
				// to 6 it is 1 s.
				float linger = (pageIndex > prev) ? InitialAttack : Rest;
				pageIndex = prev;

				yield return new WaitForSeconds(linger);

				Page page = Pages[pageIndex];

				Title.text = Localization.Get(page.Title);

				if (page.SubPanel != null)
					page.SubPanel.SetActive(true);

				// Extra slots are blanked so names from a longer earlier page don't remain; if a
				// page had more names than slots, no slot is updated.
				if (XDebug.Verify(Names.Length >= page.Names.Length))
					for (int p = 0; p < Names.Length; ++p)
						Names[p].text = (p < page.Names.Length) ? page.Names[p] : "";

				// A negative FadeTo, as the names-only constructor sets, means DefaultFade;
				// likewise a zero or negative Linger falls back to DefaultLinger below.
				float fadeTime = (page.FadeTo < 0) ? DefaultFade : page.FadeTo;

				fade.FadeTo(1, 0, fadeTime);
				yield return new WaitForSeconds(fadeTime);

				linger = (page.Linger <= 0) ? DefaultLinger : page.Linger;

				yield return new WaitForSeconds(linger);

				fade.FadeTo(0, 1, fadeTime);
				yield return new WaitForSeconds(fadeTime);

				// Turned off only after the fade-out so the sub-panel doesn't stay visible under
				// the next page.
				if (page.SubPanel != null)
					page.SubPanel.SetActive(false);
			}
		}

		/// <summary>
		/// Steps forward from cur, wrapping past the end to 0, and skips pages whose FnDisplay
		/// exists and returns false; pages without FnDisplay are always taken.
		/// </summary>
		int getNextPage(int cur)
		{
			Page page;

			do
			{
				cur++;
				if (cur >= Pages.Count) cur = 0;

				page = Pages[cur];
			}
			while (page.FnDisplay != null && !page.FnDisplay());
			return cur;
		}

		public override void Show(bool immediate)
		{
			// Ignores immediate and does nothing while a coroutine is stored, so repeated calls
			// don't start parallel loops.
			if (runCreditsCoroutine == null)
			{
				init();
				runCreditsCoroutine = StartCoroutine(runCredits());
			}
		}

		public override void Hide(bool immediate)
		{
			// Stops the loop wherever it is and fades out over DefaultFade; pageIndex keeps its
			// value.
			MonoBehaviourUtil.SafeStopCoroutine(this, ref runCreditsCoroutine);

			var fade = GetComponent<XPanelFade>();
			if (XDebug.Verify(fade != null))
				fade.FadeTo(0, 1, DefaultFade);
		}
		/// <summary>
		/// One credits screen: a title passed to Localization.Get, names shown verbatim, an
		/// optional object to activate, and timings where FadeTo -1 selects DefaultFade.
		/// </summary>
		class Page
		{
			public string Title;
			public string[] Names;
			public GameObject SubPanel;
			public float Linger;
			public float FadeTo;
			public Func<bool> FnDisplay;
			public Page(string title, float linger, params string[] args)
			{
				Title = title;
				Names = args;
				Linger = linger;
				SubPanel = null;
				FadeTo = -1;
			}
			public Page(string title, GameObject subPanel, float linger, float fadeTo, params string[] args)
			{
				Title = title;
				Names = args;
				Linger = linger;
				FadeTo = fadeTo;
				SubPanel = subPanel;
			}
		}
	}
}
