/*
 * Token kinds and the token record for a small expression language. The kinds cover literals,
 * operators, punctuation, keywords, parts of the game model, runtime constants, entity members and
 * API functions. Each Token pairs its kind with its text and its place in the source, both as an
 * absolute offset and as a line plus an offset within that line.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Members have no explicit values, so each value is its position, and inserting a member
    /// shifts all later ones, which breaks any stored or hard-coded numbers.
    /// </summary>
    public enum TokenType {
        // Value types
        Eval,
        Integer,
        /// <summary>
        /// Kept apart from Integer, so a token records which notation its text uses.
        /// </summary>
        HexInteger,
        String,
        Guid,

        // Binary operators
        Plus,
        Minus,
        Slash,
        Star,
        Percent,
        Exclamation,
        Equals,
        PlusEquals,
        MinusEquals,
        StarEquals,
        SlashEquals,
        PercentEquals,
        EqualsEquals,
        NotEquals,
        LessThan,
        LessThanEqual,
        GreaterThan,
        GreaterThanEqual,
        BoolAnd,
        BoolOr,

        // Punctuation
        Comma, Semicolon, Period, Pipe, DoubleQuote, ParenthesisOpen, ParenthesisClose, SquareBracketOpen, SquareBracketClose,

        // Keywords
        If, Then, Else, LongKeyword, StringKeyword,

        // key components of the SCrucible/SCard/SPlayer model
        Creatures, LaneEnchantments, PlayerModifiers, Graveyard, Library, Hand, Actor,
        Target, OriginalTarget, OriginalTargetLane, OriginalSourceLane, AbilitySource, ActivatingAbility, OccupyingCreature, TurnNumber, ActorOccupied, Players, SelectedEntity, StartingTeam, LaneCount,

        // runtime global constants
        MatchType, ManaColorBlue, ManaColorYellow, ManaColorRed, ManaColorGreen, ManaColorOrange, ManaColorPurple,
        MatchTypeNone,
        CardTypeCreature, CardTypeSpell, CardTypeLaneEnchantment, CardTypeArtifact, CardTypeItem, CardTypeBrand, CardTypePath, CardTypePower, CardTypePlayer, CardTypeWild,
        IsPlatformWindows, IsPlatformOsx, IsPlatformiOS, IsPlatformAndroid, IsPlatformWeb,

        // member variables
        IsAlive, Attack, CastingCost, Energy, Health, HealthMax, AbilityValue, Lane, LaneIid, LaneEnchantment, BurnColor, IsCurrentTurn, IsInGraveyard, GraveyardCardsAbove, HasCreatureInLane, HasLaneEnchantment, OpposingPlayer, Lanes, Controller, Path, Power, HasCreatureKilledDuringOpponentsTurn, TurnCreated,
        Level, CreaturesCreatedThisTurnCount, AttackedThisTurn, MovedThisTurn, LibraryCardTop, LibraryCardTopCardData, Mana, PlayerIndex, IsPlayer, CardArt, DisplayName, AbilityValues, IsStartingTeam, EquivGuid, HasBrokenStealth, CardType, Depletion, Iid,

        // api functions
        Exclude, LoadValueStoreLong, StoreValueStoreLong, Count, HasTags, EffectCache, IsGuid, Min, Max, Clamp, ManaCount, ManaGemCount, RandomInt,

        LoadLong, LoadString, LoadEntity, RelationKeyword, HasRelation, CreaturesInRange,
        SlowFindGameObjectByName, // temporary, used in intro cinematic
        GetGameObject, // temporary, used in intro cinematic
        IsNull,

        // Others
        Unknown,
        EndOfExpression,
    }
    /// <summary>
    /// One lexed token, and its Text is the slice of source it came from.
    /// </summary>
    public struct Token {
        public TokenType TokenType;
        public string Text;
        /// <summary>
        /// Counted from the start of the whole text, while OffsetInLine counts from the start of
        /// Line.
        /// </summary>
        public int OffsetInText;
        public int Line;
        public int OffsetInLine;
    }
}
