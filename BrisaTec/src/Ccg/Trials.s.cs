/*
 * Builds the setup for a game that pairs the player with one random mob, and gives no rewards for
 * it.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
    public class Trials : BaseGameMode
    {
        /// <summary>
        /// These hide the base members instead of overriding them, so they apply only when called
        /// through a Trials-typed reference.
        /// </summary>
        public new bool HasNextBout { get { return false; } }
        public new bool IsFinalBout { get { return false; } }
        public new int Stage { get { return 1; } }

        /// <summary>
        /// Mutates the passed player: sets its match type to Brawl and, once initializePlayer
        /// succeeds, its turn time to 0. Returns null when initialization fails or no mob is found.
        /// The mob is tagged Trials, while the game itself is Brawl.
        /// </summary>
        public static GameSetup BuildGameSetup(BrisaTec.Util.IRng rng, GameSettings gameSettings, PlayerSetup player, string locale)
        {
            // update the match type
            player.MatchType = MatchType.Brawl;

            // initialize the deck
            if (!initializePlayer(gameSettings, player))
                return null;
            
            // build the mob deck
            player.TurnTime = 0;
            PlayerSetup mob = BaseGameMode.getRandomMob(rng, player, 1, player.Level, locale);
            if (!XDebug.Verify(mob != null))
                return null;

            mob.MatchType = BrisaTec.Ccg.MatchType.Trials;

            // create the game setup
            GameSetup setup = new GameSetup(DBID.Generate(DBID.Class.Game), 0, MatchType.Brawl, GameMode.FreeForAll) {
                players = { player, mob },
            };

            return setup;
        }
        /// <summary>
        /// Always returns null, so this mode yields no Rewards object.
        /// </summary>
        public static Rewards GetRewards(BrisaTec.Util.IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
        {
            return null;
        }

    }

}
