/*
 * Makes a mob-backed AI player emote. It sends a greeting once when a started game is at turn 0, a
 * win or lose line at game end, and delayed replies to other players' emotes. Each emote is sent
 * as an EmoteEvent with a weighted index picked from the mob's emote string. PerformEmote later
 * turns the class and index into a localized message shown on the player. Everything is gated by
 * isValid, which needs Init to have stored a player and found mob data.
 */
using System;
using System.Collections;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg;

public class AIConverser : MonoBehaviour, IEndGameHandler, IEventSystemHandler
{
    /// <summary>
    /// Init sets Initialized, and the greeting moves it to Idle, so the greeting is sent only once.
    /// </summary>
    private enum State
    {
        Initialized,
        Idle
    }

    private Player player;

    private MobData mobData;

    private float lastResponse;

    private Coroutine pendingResponse;

    private State state;

    private bool isValid => player != null && mobData != null;

    public void Init(Player player, GUID mobGuid)
    {
        if (XDebug.Verify(player != null))
        {
            this.player = player;
            mobData = MTSingleton<WorldDatabase>.Instance.GetMob(mobGuid);
            XDebug.Verify(mobData != null);
            state = State.Initialized;
        }
    }

    public void Update()
    {
        if (isValid && state == State.Initialized && SceneSingleton<GameController>.Instance.IsGameStarted && SceneSingleton<GameController>.Instance.SGame.Turn == 0)
        {
            state = State.Idle;
            emote(EmoteClass.Greeting);
        }
    }

    private void emote(EmoteClass emoteClass)
    {
        // The emote string is indexed by class. An empty entry means the mob has nothing to say,
        // and no event is sent.
        string emote = mobData.Emotes[(int)emoteClass];
        if (!string.IsNullOrEmpty(emote))
        {
            int weightedIndex = Localization.GetWeightedIndex(emote);
            if (XDebug.Verify(weightedIndex >= 0))
            {
                GamePerformer.Instance.Perform(new EmoteEvent(player.Index, (int)emoteClass, weightedIndex));
            }
        }
    }

    private IEnumerator emoteWithDelayCoroutine(EmoteClass emoteClass, float delay)
    {
        yield return new WaitForSeconds(delay);
        emote(emoteClass);
        pendingResponse = null;
    }

    private void emoteWithDelay(EmoteClass emoteClass, float delay)
    {
        // Only one delayed reply can be pending, and requests made meanwhile are dropped.
        if (pendingResponse == null)
        {
            pendingResponse = StartCoroutine(emoteWithDelayCoroutine(emoteClass, delay));
        }
    }

    public void OnEndGame(int winnerIndex)
    {
        if (!isValid)
        {
            return;
        }
        Relation relation = SceneSingleton<GameController>.Instance.GetRelation(player.Index, winnerIndex);
        // Hostile to the winner gives Lose and friendly gives Win. Any other relation sends no
        // emote.
        if (relation.IsRelationHostile())
        {
            emote(EmoteClass.Lose);
        }
        else if (relation.IsRelationFriendly())
        {
            emote(EmoteClass.Win);
        }
    }

    public void PerformEmote(int emoteClass, int index)
    {
        // emoteClass must be in 0..11 before it is used to index Emotes.
        if (isValid && XDebug.Verify(emoteClass >= 0 && emoteClass < 12) && XDebug.VerifyWarn(mobData.Emotes != null) && !string.IsNullOrEmpty(mobData?.Emotes[emoteClass]))
        {
            string message = Localization.GetWeighted(mobData.Emotes[emoteClass], index);
            if (XDebug.Verify(!string.IsNullOrEmpty(message)))
            {
                Color32 emoteColor = XColor.FromRgba(mobData.EmoteColor);
                player.Emote(message, mobData.EmoteDisplayTime, mobData.EmoteDisplayIncrement, emoteColor, mobData.EmoteFont, mobData.EmoteFontSize);
            }
        }
    }

    public void OnEmote(Player emotingPlayer, EmoteClass emoteClass)
    {
        // Replies are skipped within 1 s of the last one or while one is pending. The reply uses
        // the same class as the incoming emote.
        if (isValid && !(Time.time - lastResponse < 1f) && !(pendingResponse != null))
        {
            emoteWithDelay(emoteClass, mobData.EmoteReactionDelay);
            lastResponse = Time.time;
        }
    }
}
