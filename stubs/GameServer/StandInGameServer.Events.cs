// Stand-in for the game's server: relays the game events that a player sends during a game (emotes, hand moves)
// and after its end while the game is held for its players, each checked with the event's own
// IGameEvent.Validate against the game as its moves have been applied and sent on only when IGameEvent.Broadcast.
// A link-code request is answered with no code: account linking belongs to the outside sign-in service.
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;

namespace GameServer
{
    public partial class StandInGameServer
    {
        /// <summary>An event that passes Validate and is broadcast goes to the game's other players; any other reaches nobody, with no reply.</summary>
        void gameEvent(Account account, GameEventMessage message)
        {
            var sent = message.GameEvent;
            if (sent == null || !sent.Broadcast || !games.TryGetValue(message.GameId, out var game)
                || !sent.Validate(game.State ??= GameRecord.Validate(game.Setup, null, DBID.Invalid), account.Id))
                return;
            foreach (var human in game.Humans.Where(h => h != account))
                reliable(human, new GameEventMessage(0, message.GameId, sent));
        }

        /// <summary>No link code: the callers keep the link buttons disabled, without a dialog.</summary>
        void linkCode(Account account, LinkOAuthProviderBrowser_ClFe link)
        {
            reliable(account, new LinkOAuthProviderBrowserResponse_FeCl(link.Token, null));
        }
    }
}
