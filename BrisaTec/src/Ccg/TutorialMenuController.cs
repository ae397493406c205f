/*
 * Runs the tutorial menu. Progress is a TutorialLevel stored as an int in PlayerPrefs, 0 if never
 * saved. Start lights one completion mark per stored level. OnEnable resets every lesson carousel,
 * then cycles the children of the carousel whose index equals the stored level, one every
 * CarouselSeconds. Play loads the level after the stored one: PrepareTutorial loads the GameSetup
 * resource, persists it and hands it to the combat scene before "combat" loads.
 */
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg
{
    public class TutorialMenuController : MonoBehaviour
    {
        private const string TutorialLevelKey = "TutorialLevel";

        public float CarouselSeconds;

        public List<GameObject> LessonCarousels;
        public List<GameObject> CompletionMarks;

        Coroutine CarouselCoroutine;

        // Use this for initialization
        void Start()
        {
            TutorialLevel tutorialLevel = GetTutorialLevel();
            // Lights marks 0 to level-1; level 3 lights marks 0, 1 and 2, and level 0 lights none.
            for (int mark = 0; mark < (int)tutorialLevel; ++mark)
            {
                // Levels beyond the number of marks are ignored; marks are only turned on here,
                // never off.
                if (mark < CompletionMarks.Count)
                {
                    CompletionMarks[mark].SetActive(true);
                }
            }
        }

        void OnEnable()
        {
            InitializeCarousel();
        }

        void InitializeCarousel()
        {
            // Initially turn them all off
            foreach (var lesson in LessonCarousels)
            {
                // Forcing every toggle off at proportion 0 means no lesson is left mid-fade when
                // the menu is enabled again.
                foreach(LerpToggle toggle in lesson.GetComponentsInChildren<LerpToggle>())
                {
                    toggle.IsOn = false;
                    toggle.ConversionProportion = 0f;
                }
                lesson.SetActive(false);
            }

            // Start the coroutine
            TutorialLevel tutorialLevel = GetTutorialLevel();
            if (LessonCarousels != null)
            {
                // The stored level picks the carousel, so level 2 shows the third one; a level at
                // or past the count shows none.
                if (LessonCarousels.Count > (int)tutorialLevel)
                {
                    var carousel = LessonCarousels[(int)tutorialLevel];
                    carousel.SetActive(true);
                    // Stop any earlier cycle so only one coroutine drives the carousel.
                    MonoBehaviourUtil.SafeStopCoroutine(this, ref CarouselCoroutine);
                    if (carousel.transform.childCount > 0)
                    {
                        // The first slide is snapped fully on so it is visible at once; DoCarousel
                        // turns it on again on its first step.
                        foreach (LerpToggle toggle in carousel.transform.GetChild(0).gameObject.GetComponentsInChildren<LerpToggle>())
                        {
                            toggle.IsOn = true;
                            toggle.ConversionProportion = 1f;
                        }
                        LerpToggleChildren(carousel.transform.GetChild(0).gameObject, true);
                    }
                    CarouselCoroutine = StartCoroutine(DoCarousel(carousel));
                }
            }
        }

        /// <summary>
        /// Loops forever over the children, turning each on and the previous one off, and wraps
        /// from the last back to the first; with no children it ends at once.
        /// </summary>
        IEnumerator DoCarousel(GameObject carousel)
        {
            if (carousel.transform.childCount > 0)
            {
                GameObject last = null;
                while (true)
                {
                    foreach (Transform child in carousel.transform)
                    {
                        child.gameObject.SetActive(true);
                        LerpToggleChildren(child.gameObject, true);
                        if (last != null)
                        {
                            LerpToggleChildren(last, false);
                        }
                        last = child.gameObject;
                        yield return new WaitForSeconds(CarouselSeconds);
                    }
                }
            }
        }

        void LerpToggleChildren(GameObject obj, bool isOn)
        {
            foreach (LerpToggle toggle in obj.GetComponentsInChildren<LerpToggle>())
            {
                toggle.IsOn = isOn;
            }
        }

        public void OnPlayClicked()
        {
            // The stored level counts finished lessons, so a stored 2 loads level 3.
            int nextLevel = (int)GetTutorialLevel() + 1;
            LoadTutorial(nextLevel);
        }

        public static void SetTutorialLevel(TutorialLevel level)
        {
            PlayerPrefs.SetInt(TutorialLevelKey, (int)level);
        }

        public static TutorialLevel GetTutorialLevel()
        {
            // GetInt returns 0 when the key is missing, so a new player starts at level 0.
            return (TutorialLevel)PlayerPrefs.GetInt(TutorialLevelKey);
        }

        public static string GetSceneName(int tutorialLevel)
        {
            return GetTutorialBaseName(tutorialLevel);
        }

        public static string GetTutorialBaseName(int tutorialLevel)
        {
            // D2 pads to two digits: 3 gives "Tutorial03", 12 gives "Tutorial12" and 123 gives
            // "Tutorial123".
            return $"Tutorial{tutorialLevel:D2}";
        }

        public static void PrepareTutorial(int level)
        {
            GameSetup setup = GameSetup.LoadFromResource(GetTutorialBaseName(level));
            setup.SaveFunc = ClientController.StandAloneSaveAdapter;
            // Persisted under "GameSetup" in any mode; the singleton is filled only while the
            // application is playing.
            setup.WriteToPersistence("GameSetup");

            if (Application.isPlaying)
            {
                GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance().GameSetup = setup;
            }
        }

        public static void LoadTutorial(int level)
        {
            PrepareTutorial(level);
            // LoadScene in its default single mode replaces the current scene.
            SceneManager.LoadScene("combat");
        }

        public static AsyncOperation LoadSceneAsync()
        {
            // Returns the operation so the caller can wait for or track the load.
            return SceneManager.LoadSceneAsync("TutorialMenu");
        }
    }

}
