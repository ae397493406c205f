/*
 * Represents a player's emote as a game event that is broadcast, sent reliably, allowed during
 * replay and costs 1 throttle point. Validate accepts the event only when the sending account owns
 * the player slot it names and the emote class is in range. Perform plays the emote through the
 * player's EmoteControl and lets other local AIs react, or hands it to the AIConverser when the
 * player is a mob. A PlayAgain emote also forwards to the GameController.
 */
using System;

namespace BrisaTec.Ccg
{
    using BrisaTec.Util;

    [Serializable]
    [Readable]
    public class EmoteEvent : IGameEvent
    {
        public int Class;
        public int Index;

        /// <summary>
        /// The parameterless constructor leaves this at -1, which Validate rejects because no
        /// account maps to a negative index.
        /// </summary>
        public int PlayerIndex = -1;

        EmoteEvent()
        {
        }

        public bool Broadcast
        {
            get
            {
                return true;
            }
        }

        public bool IsNetReliable()
        {
            return true;
        }

        public bool CanPerformDuringReplay
        {
            get
            {
                return true;
            }
        }

        public int ThrottleCost
        {
            get
            {
                return 1;
            }
        }

        public EmoteEvent(int playerIndex, int emoteClass, int emoteIndex)
        {
            PlayerIndex = playerIndex;
            Class = emoteClass;
            Index = emoteIndex;
        }

        public void Perform()
        {
            var player = GameController.GetPlayer(PlayerIndex);
            if (!XDebug.Verify(
                player != null,
                "{0} - Failed to get player index {1}",
                this, PlayerIndex))
            {
                return;
            }

            // An invalid mobGuid marks a regular player; a mob's emote goes to its AIConverser
            // instead.
            if (player.SetupData.mobGuid == GUID.Invalid)
            {
                // Perform the emote itself
                EmoteClass performed;
                if (XDebug.Verify(player.EmoteControl != null) &&
                    Index >= 0)
                {
                    performed = player.EmoteControl.Perform(Class, Index);
                    // EmoteClass.Count is the result that means nothing was performed, so AIs
                    // react only to emotes that actually played.
                    if (performed != EmoteClass.Count)
                    {
                        // Any AIs want to respond to the emote?
                        triggerAIEmoteHandling(player, performed);
                    }
                }

                if ((EmoteClass)Class == EmoteClass.PlayAgain)
                {
                    if (SceneSingleton<GameController>.IsInstantiated)
                    {
                        // A negative Index still reaches this call and is passed as false.
                        SceneSingleton<GameController>.Instance.PlayAgain(PlayerIndex, Index >= 0);
                    }
                }
            }
            else
            {
                AIConverser ai = player.transform.GetComponent<AIConverser>();
                if (XDebug.Verify(ai != null))
                {
                    ai.PerformEmote(Class, Index);
                }
            }
        }

        void triggerAIEmoteHandling(Player player, EmoteClass emoteClass)
        {
            foreach (var p in SceneSingleton<GameController>.Instance.Players)
            {
                // Only local AIs other than the sender respond.
                if (p != player && p.IsAi && p.IsLocal)
                {
                    var ai = p.transform.GetComponent<AIConverser>();
                    if (ai != null)
                    {
                        ai.OnEmote(player, emoteClass);
                    }
                }
            }
        }

        public bool Validate(SGame sgame, DBID accountId)
        {
            if (sgame == null)
            {
                return false;
            }

            var playerIndex = sgame.GetPlayer(accountId);
            // The account must map to the same player index that the event claims.
            if (playerIndex < 0 || playerIndex != PlayerIndex)
            {
                return false;
            }

            if (sgame.GetPlayer(playerIndex) == null)
            {
                return false;
            }

            if (Class < 0 || Class >= (int)EmoteClass.Count)
            {
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            return $"EmoteEvent(PlayerIndex:{PlayerIndex}; EmoteClass:{Class}; Index:{Index})";
        }
    }
}
