// Stand-in for the game's server: what the player chooses and the server keeps in the account's
// PlayerData (portrait, favourite card and card back, hints through SHints.Merge, difficulty, tooltip
// settings, new-card marks), checked as the client checks them (WorldDatabase's portraits and card
// backs, the account's unlocked ones), and the decks that Unmake asks for.
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;

namespace GameServer
{
    public partial class StandInGameServer
    {
        /// <summary>A known portrait that the account has unlocked is kept and the request echoed.</summary>
        void setPortrait(Account account, SetPlayerProfileDataMessage set)
        {
            var data = account.Data;
            if (WorldDatabase.Instance.GetPlayerPortrait(set.Portrait) == null || !data.UnlockedPlayerPortraits.Contains(set.Portrait))
            {
                reliable(account, new ErrorMessage(set.Token, "PortraitLocked"));
                return;
            }
            data.Portrait = set.Portrait;
            reliable(account, set);
        }

        /// <summary>
        /// The favourite card, or a card back of the tab's type that the account owns (GUID.Invalid clears it),
        /// is kept and the request echoed.
        /// </summary>
        void setFavorite(Account account, SetOptionMessage set)
        {
            var data = account.Data;
            var guid = new GUID((ulong)set.Value);
            var type = set.Option == "favcardbacktrim" ? CardbackType.Trim : CardbackType.Background;
            if (set.Option == "favcard")
                data.FavoriteCard = guid;
            else if (guid != GUID.Invalid && !(WorldDatabase.Instance.TryGetCardback(guid, out var cardback) && cardback.Type == type && data.UnlockedCardbacks.Contains(guid)))
            {
                reliable(account, new ErrorMessage(set.Token, "InvalidCardback"));
                return;
            }
            else if (type == CardbackType.Trim)
                data.FavoriteCardback.CardbackTrim = guid;
            else
                data.FavoriteCardback.CardbackBackground = guid;
            reliable(account, set);
        }

        /// <summary>The choices that the client sends without waiting for an answer.</summary>
        static void keep(PlayerData data, NetMessage message)
        {
            switch (message)
            {
                case SetHintMessage set:
                    data.Hints.Merge(set.hints);
                    break;
                case SetDifficultyMessage set:
                    data.Difficulty = set.Difficulty;
                    break;
                case SetUserSettingsMessage set:
                    data.UserSettings = set.Settings;
                    break;
                case ClearNewCardsMessage _:
                    data.SetFlag(PlayerDataStatusFlags.HasNewCards, false);
                    foreach (var card in data.Collection)
                        card.Value.ClearNewFlag();
                    break;
            }
        }

        /// <summary>The account's decks that the request does not name as known.</summary>
        void allDecks(Account account, GetAllDecksMessage get)
        {
            reliable(account, new AllDecksDataMessage(get.Token, account.Data.DeckList.Decks.Where(d => !get.Known.Contains(d.Dbid)).ToList()));
        }
    }
}
