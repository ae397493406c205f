/*
 * Turns a formula string into typed tokens, one per MoveNext call, for a consumer that reads the
 * public Token field between calls. Each MoveNext first checks for the evaluation prefix at offset
 * 0 and then skips whitespace while counting lines. It then tries a fixed chain of matchers in
 * priority order: multi-character operators, single characters, hex and decimal integers,
 * case-insensitive keywords, and finally bare identifiers. A matcher that succeeds advances the
 * shared Position and calls SetToken, which stamps type, text, line and offsets from the lexer's
 * current state. When nothing matches, the token becomes EndOfExpression or an Unknown snippet,
 * Position stays put, and Format maps token types back to display text for messages.
 */
using System;
using UnityEngine;
using XDebug = BrisaTec.Util.XDebug;
namespace BrisaTec.Ccg
{
    /// <summary>
    /// Splits formula text into tokens one at a time; each successful MoveNext overwrites Token, so
    /// callers must read it before advancing again.
    /// </summary>
    public class EvalLexer
    {
        /// <summary>
        /// Only MoveNext reads this, and only at Position 0, and Format returns it for the Eval
        /// type. Changing it here changes both the accepted prefix and its display text.
        /// </summary>
        public const string EvalPrefix = ":=";
        /// <summary>
        /// Position can step past Text.Length when whitespace runs to the end, so this uses &gt;=
        /// rather than ==.
        /// </summary>
        public bool AtEnd { get { return Position >= Text.Length; } }
        /// <summary>
        /// This is the source text for the lexer's whole life. Every parser reads it by index or
        /// Substring, so it must not be null by the time MoveNext first calls StartsWith on it.
        /// </summary>
        string Text;
        int LineNumber;
        /// <summary>
        /// Offset just after the most recent '\n', used to turn Position into a column. It stays 0
        /// until the first newline is skipped.
        /// </summary>
        int LineStart;
        /// <summary>
        /// Read cursor shared by every Parse method. Each matcher moves it only when it succeeds,
        /// so a failed matcher leaves it exactly where the next matcher in the chain expects it.
        /// </summary>
        int Position;
        /// <summary>
        /// SetToken overwrites this field by field on every MoveNext path: prefix, matched token,
        /// end of text or Unknown. After each call it therefore describes that call's outcome.
        /// </summary>
        public Token Token;

        public EvalLexer(string text)
        {
            Text = text;
        }

        /// <summary>
        /// Returns true when a token was read. Returns false at end of text with Token set to
        /// EndOfExpression, or on an unrecognised character with Token set to Unknown.
        /// </summary>
        public bool MoveNext()
        {
            // The prefix is only recognised at the very start of the text; ":=" later on lexes as
            // an unknown ':' followed by '='.
            if (Position == 0 && Text.StartsWith(EvalPrefix))
            {
                // SetToken runs here before Position moves, unlike the other matchers. The Eval
                // token's OffsetInText and OffsetInLine are therefore 0, the prefix start, rather
                // than its end.
                SetToken(TokenType.Eval, 0, EvalPrefix.Length);
                // Stepping past the prefix also makes Position nonzero, so later calls cannot
                // match it again. For ':= If', the next call skips the space and returns the If
                // keyword.
                Position += EvalPrefix.Length;
                return true;
            }

            // This runs before every match attempt and before the end check, so trailing spaces or
            // newlines still end in EndOfExpression rather than Unknown. Whitespace before ':='
            // stops the prefix from matching, because the prefix test above runs first.
            SkipWhitespace();

            // Order matters: two-char operators must be tried before their one-char prefixes ("<="
            // before '<', "+=" before '+'), and ParseString comes last so it only picks up words
            // no keyword matched.
            if (!AtEnd &&
                (ParseOperator("==", TokenType.EqualsEquals) ||
                 ParseOperator("!=", TokenType.NotEquals) ||
                 ParseOperator("<=", TokenType.LessThanEqual) ||
                 ParseOperator(">=", TokenType.GreaterThanEqual) ||
                 ParseSingleChar('<', TokenType.LessThan) ||
                 ParseSingleChar('>', TokenType.GreaterThan) ||
                 ParseOperator("&&", TokenType.BoolAnd) ||
                 ParseOperator("||", TokenType.BoolOr) ||
                 ParseOperator("+=", TokenType.PlusEquals) ||
                 ParseOperator("-=", TokenType.MinusEquals) ||
                 ParseOperator("*=", TokenType.StarEquals) ||
                 ParseOperator("/=", TokenType.SlashEquals) ||
                 ParseOperator("%=", TokenType.PercentEquals) ||
                 ParseSingleChar('-', TokenType.Minus) ||
                 ParseSingleChar('+', TokenType.Plus) ||
                 ParseSingleChar('*', TokenType.Star) ||
                 ParseSingleChar('/', TokenType.Slash) ||
                 ParseSingleChar('%', TokenType.Percent) ||
                 ParseSingleChar('=', TokenType.Equals) ||
                 ParseSingleChar('!', TokenType.Exclamation) ||
                 ParseSingleChar(',', TokenType.Comma) ||
                 ParseSingleChar(';', TokenType.Semicolon) ||
                 ParseSingleChar('.', TokenType.Period) ||
                 ParseSingleChar('|', TokenType.Pipe) ||
                 ParseSingleChar('"', TokenType.DoubleQuote) ||
                 ParseSingleChar('(', TokenType.ParenthesisOpen) ||
                 ParseSingleChar(')', TokenType.ParenthesisClose) ||
                 ParseSingleChar('[', TokenType.SquareBracketOpen) ||
                 ParseSingleChar(']', TokenType.SquareBracketClose) ||
                 ParseHexInteger() ||
                 ParseInteger() ||
                 ParseKeyword("LoadLong", TokenType.LoadLong) ||
                 ParseKeyword("LoadString", TokenType.LoadString) ||
                 ParseKeyword("LoadEntity", TokenType.LoadEntity) ||
                 ParseKeyword("If", TokenType.If) ||
                 ParseKeyword("Then", TokenType.Then) ||
                 ParseKeyword("Else", TokenType.Else) ||
                 ParseKeyword("Count", TokenType.Count) ||
                 ParseKeyword("Min", TokenType.Min) ||
                 ParseKeyword("Max", TokenType.Max) ||
                 ParseKeyword("Clamp", TokenType.Clamp) ||
                 ParseKeyword("RandomInt", TokenType.RandomInt) ||
                 ParseKeyword("Relation", TokenType.RelationKeyword) ||
                 ParseKeyword("HasRelation", TokenType.HasRelation) ||
                 ParseKeyword("HasTags", TokenType.HasTags) ||
                 ParseKeyword("EffectCache", TokenType.EffectCache) ||
                 ParseKeyword("AbilityValue", TokenType.AbilityValue) ||
                 ParseKeyword("IsGuid", TokenType.IsGuid) ||
                 ParseKeyword("CreaturesCreatedThisTurnCount", TokenType.CreaturesCreatedThisTurnCount) ||
                 ParseKeyword("Creatures", TokenType.Creatures) ||
                 ParseKeyword("LaneEnchantments", TokenType.LaneEnchantments) ||
                 ParseKeyword("PlayerModifiers", TokenType.PlayerModifiers) ||
                 ParseKeyword("Graveyard", TokenType.Graveyard) ||
                 ParseKeyword("Library", TokenType.Library) ||
                 ParseKeyword("Target", TokenType.Target) ||
                 ParseKeyword("OriginalTargetLane", TokenType.OriginalTargetLane) ||
                 ParseKeyword("OriginalSourceLane", TokenType.OriginalSourceLane) ||
                 ParseKeyword("OriginalTarget", TokenType.OriginalTarget) ||
                 ParseKeyword("Actor", TokenType.Actor) ||
                 ParseKeyword("ActivatingAbility", TokenType.ActivatingAbility) ||
                 ParseKeyword("AbilitySource", TokenType.AbilitySource) ||
                 ParseKeyword("LaneEnchantment", TokenType.LaneEnchantment) ||
                 ParseKeyword("OpposingPlayer", TokenType.OpposingPlayer) ||
                 ParseKeyword("Players", TokenType.Players) ||
                 ParseKeyword("PlayerIndex", TokenType.PlayerIndex) ||
                 ParseKeyword("IsPlayer", TokenType.IsPlayer) ||
                 ParseKeyword("CardArt", TokenType.CardArt) ||
                 ParseKeyword("DisplayName", TokenType.DisplayName) ||
                 ParseKeyword("Lanes", TokenType.Lanes) ||
                 ParseKeyword("LaneIid", TokenType.LaneIid) ||
                 ParseKeyword("LaneCount", TokenType.LaneCount) ||
                 ParseKeyword("Lane", TokenType.Lane) ||
                 ParseKeyword("SelectedEntity", TokenType.SelectedEntity) ||
                 ParseKeyword("OccupyingCreature", TokenType.OccupyingCreature) ||
                 ParseKeyword("TurnNumber", TokenType.TurnNumber) ||
                 ParseKeyword("StartingTeam", TokenType.StartingTeam) ||
                 ParseKeyword("IsAlive", TokenType.IsAlive) ||
                 ParseKeyword("Attack", TokenType.Attack) ||
                 ParseKeyword("CastingCost", TokenType.CastingCost) ||
                 ParseKeyword("Energy", TokenType.Energy) ||
                 ParseKeyword("Health", TokenType.Health) ||
                 ParseKeyword("HealthMax", TokenType.HealthMax) ||
                 ParseKeyword("Level", TokenType.Level) ||
                 ParseKeyword("ManaColorBlue", TokenType.ManaColorBlue) ||
                 ParseKeyword("ManaColorRed", TokenType.ManaColorRed) ||
                 ParseKeyword("ManaColorYellow", TokenType.ManaColorYellow) ||
                 ParseKeyword("ManaColorGreen", TokenType.ManaColorGreen) ||
                 ParseKeyword("ManaColorPurple", TokenType.ManaColorPurple) ||
                 ParseKeyword("ManaColorOrange", TokenType.ManaColorOrange) ||
                 ParseKeyword("MatchType", TokenType.MatchType) ||
                 ParseKeyword("MatchTypeNone", TokenType.MatchTypeNone) ||
                 ParseKeyword("ManaCount", TokenType.ManaCount) ||
                 ParseKeyword("ManaGemCount", TokenType.ManaGemCount) ||
                 ParseKeyword("Mana", TokenType.Mana) ||
                 ParseKeyword("BurnColor", TokenType.BurnColor) ||
                 ParseKeyword("CardTypeCreature", TokenType.CardTypeCreature) ||
                 ParseKeyword("CardTypeSpell", TokenType.CardTypeSpell) ||
                 ParseKeyword("CardTypeLaneEnchantment", TokenType.CardTypeLaneEnchantment) ||
                 ParseKeyword("CardTypeArtifact", TokenType.CardTypeArtifact) ||
                 ParseKeyword("CardTypeItem", TokenType.CardTypeItem) ||
                 ParseKeyword("CardTypePath", TokenType.CardTypePath) ||
                 ParseKeyword("CardTypePower", TokenType.CardTypePower) ||
                 ParseKeyword("CardTypePlayer", TokenType.CardTypePlayer) ||
                 ParseKeyword("CardTypeBrand", TokenType.CardTypeBrand) ||
                 ParseKeyword("CardTypeWild", TokenType.CardTypeWild) ||
                 ParseKeyword("IsCurrentTurn", TokenType.IsCurrentTurn) ||
                 ParseKeyword("IsInGraveyard", TokenType.IsInGraveyard) ||
                 ParseKeyword("GraveyardCardsAbove", TokenType.GraveyardCardsAbove) ||
                 ParseKeyword("HasCreatureInLane", TokenType.HasCreatureInLane) ||
                 ParseKeyword("HasLaneEnchantment", TokenType.HasLaneEnchantment) ||
                 ParseKeyword("Occupied", TokenType.ActorOccupied) ||
                 ParseKeyword("Controller", TokenType.Controller) ||
                 ParseKeyword("Path", TokenType.Path) ||
                 ParseKeyword("Power", TokenType.Power) ||
                 ParseKeyword("AttackedThisTurn", TokenType.AttackedThisTurn) ||
                 ParseKeyword("MovedThisTurn", TokenType.MovedThisTurn) ||
                 ParseKeyword("LibraryCardTopCardData", TokenType.LibraryCardTopCardData) ||
                 ParseKeyword("LibraryCardTop", TokenType.LibraryCardTop) ||
                 ParseKeyword("CreaturesInRange", TokenType.CreaturesInRange) ||
                 ParseKeyword("Hand", TokenType.Hand) ||
                 ParseKeyword("HasCreatureKilledDuringOpponentsTurn", TokenType.HasCreatureKilledDuringOpponentsTurn) ||
                 ParseKeyword("TurnCreated", TokenType.TurnCreated) ||
                 ParseKeyword("SlowFindGameObjectByName", TokenType.SlowFindGameObjectByName) ||
                 ParseKeyword("GetGameObject", TokenType.GetGameObject) ||
                 ParseKeyword("IsPlatformWindows", TokenType.IsPlatformWindows) ||
                 ParseKeyword("IsPlatformOsx", TokenType.IsPlatformOsx) ||
                 ParseKeyword("IsPlatformWeb", TokenType.IsPlatformWeb) ||
                 ParseKeyword("IsPlatformAndroid", TokenType.IsPlatformAndroid) ||
                 ParseKeyword("IsPlatformiOS", TokenType.IsPlatformiOS) ||
                 ParseKeyword("Values", TokenType.AbilityValues) ||
                 ParseKeyword("Guid", TokenType.Guid) ||
                 ParseKeyword("Iid", TokenType.Iid) ||
                 ParseKeyword("EquivGuid", TokenType.EquivGuid) ||
                 ParseKeyword("HasBrokenStealth", TokenType.HasBrokenStealth) ||
                 ParseKeyword("CardType", TokenType.CardType) ||
                 ParseKeyword("Depletion", TokenType.Depletion) ||
                 ParseKeyword("IsStartingTeam", TokenType.IsStartingTeam) ||
                 ParseKeyword("Long", TokenType.LongKeyword) ||
                 ParseKeyword("String", TokenType.StringKeyword) ||
                 ParseKeyword("IsNull", TokenType.IsNull) ||
                 ParseKeyword("Exclude", TokenType.Exclude) ||
                 ParseKeyword("LoadValueStoreLong", TokenType.LoadValueStoreLong) ||
                 ParseKeyword("StoreValueStoreLong", TokenType.StoreValueStoreLong) ||
                 ParseString()))
            {
                // The matcher that succeeded has already advanced Position and filled Token.
                // Keyword matching ignores case and runs before ParseString, so a word such as
                // 'then' or 'COUNT' can never come back as a String token.
                return true;
            }

            // When an unknown character is hit, the Unknown token carries up to 16 characters of
            // context for the error message. For example, at Position 3 in a 40-char text it holds
            // characters 3 to 18.
            if (!ParseEndOfExpression())
            {
                // Position is not advanced here, so calling MoveNext again reports the same
                // Unknown token at the same place; callers must stop on false rather than loop.
                // Because SetToken stamps the unmoved Position, OffsetInText is the start of the
                // unrecognised character.
                SetToken(TokenType.Unknown, Position, Math.Min(Position + 16, Text.Length));
            }

            // False covers both end of text and an unrecognised character, and callers tell them
            // apart by Token.TokenType. At the end, repeated calls keep returning EndOfExpression
            // with empty Text.
            return false;
        }

        /// <summary>
        /// Reads a run of decimal digits. No sign is handled here, because '-' is lexed separately
        /// as Minus. There is no length limit, so range checks fall to the consumer.
        /// </summary>
        bool ParseInteger()
        {
            // The valid flag ends the loop at the first non-digit without consuming it.
            bool valid = true;
            var start = Position;
            // For '123abc' the loop stops at 'a', yielding Integer '123' and leaving 'abc' for the
            // next call, where it becomes a String.
            while (valid && !AtEnd)
            {
                switch (Text[Position])
                {
                    case '0': case '1': case '2': case '3': case '4':
                    case '5': case '6': case '7': case '8': case '9':
                        Position += 1;
                        break;
                    default: valid = false; break;
                };
            }

            // If no digit was consumed, Position is unchanged and the chain moves on to the
            // keyword matchers.
            var result = (start != Position);
            if (result)
            {
                // Token.Text holds the digits exactly as written, leading zeros included, and no
                // numeric conversion happens here.
                SetToken(TokenType.Integer, start, Position);
            }

            return result;
        }

        /// <summary>
        /// Needs at least one character after "0x" (Position + 2 &lt; Length) before it matches.
        /// Only lowercase a-f are accepted. For a bare "0x" at the end, ParseInteger takes the "0"
        /// and the 'x' becomes a String.
        /// </summary>
        bool ParseHexInteger()
        {
            var start = Position;
            // This guard keeps both indexer reads below in range and requires at least one
            // character after the prefix. It does not check that this character is a hex digit.
            if (Position + 2 < Text.Length)
            {
                if (Text[Position] == '0' && Text[Position + 1] == 'x')
                {
                    // Both prefix characters are consumed as soon as they are seen. For '0xg' the
                    // digit loop stops at once, the token is HexInteger with text '0x', and 'g' is
                    // left for the next call.
                    Position += 1;
                    Position += 1;
                    bool valid = true;
                    while (valid && !AtEnd)
                    {
                        switch (Text[Position])
                        {
                            case '0': case '1': case '2': case '3': case '4':
                            case '5': case '6': case '7': case '8': case '9':
                            // Uppercase A-F stop the loop, so '0x1F' lexes as HexInteger '0x1'
                            // followed by String 'F'.
                            case 'a': case 'b': case 'c': case 'd': case 'e': case 'f':
                                Position += 1;
                                break;
                            default: valid = false; break;
                        };
                    }
                }
            }

            // Position moves only inside the prefix branch, so any change means '0x' was seen.
            // Token.Text includes that prefix.
            var result = (start != Position);
            if (result)
            {
                SetToken(TokenType.HexInteger, start, Position);
            }

            return result;
        }

        /// <summary>
        /// Identifiers start with an ASCII letter and then take letters or digits. A leading digit
        /// never reaches here, because ParseInteger runs first.
        /// </summary>
        bool ParseString()
        {
            bool valid = true;
            var start = Position;

            if (!AtEnd)
            {
                // The assignment sets valid as well as testing it, so a first character that is
                // not a letter skips the loop below and nothing is consumed.
                if (valid = IsAsciiLetter(Text[Position]))
                {
                    Position += 1;
                }
            }

            while (valid && !AtEnd)
            {
                // After the first letter digits are allowed too, so 'abc123' is one String. An
                // underscore or other symbol ends the word and is left for the next call, where it
                // becomes Unknown.
                if (valid = IsAsciiLetterNumber(Text[Position]))
                {
                    Position += 1;
                }
            }

            // Nothing consumed means the current character matched no matcher at all, which sends
            // MoveNext to its end or Unknown handling.
            var result = (start != Position);
            if (result)
            {
                SetToken(TokenType.String, start, Position);
            }

            return result;
        }

        /// <summary>
        /// Callers ensure !AtEnd before this runs; the indexer would throw at end of text.
        /// </summary>
        bool ParseSingleChar(char expectedChar, TokenType tokenType)
        {
            // This is an exact, case-sensitive test with no lookahead, so '((' gives two
            // ParenthesisOpen tokens over two calls.
            if (Text[Position] == expectedChar)
            {
                var start = Position;
                Position += 1;
                SetToken(tokenType, start, Position);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The terminal test always passes, so operators need no separator. 'a==b' splits cleanly,
        /// and '===' lexes as EqualsEquals then Equals.
        /// </summary>
        bool ParseOperator(string expected, TokenType tokenType)
        {
            return ParseFixedString(expected, c => true, tokenType);
        }

        /// <summary>
        /// Only letters are rejected after a keyword, so digits and symbols end it. 'Level2' lexes
        /// as Level then Integer 2, and 'Target_x' as Target then an Unknown '_'.
        /// </summary>
        bool ParseKeyword(string expected, TokenType tokenType)
        {
            // A keyword only matches when the next character is not a letter, so "Lanes" is not
            // split into "Lane" + "s".
            return ParseFixedString(expected, c => !IsAsciiLetter(c), tokenType);
        }

        /// <summary>
        /// Matching ignores case, so "if" and "IF" both lex as If. Token.Text keeps the source
        /// casing. The compare is clamped at the end of Text, so a shorter tail simply fails to
        /// match.
        /// </summary>
        bool ParseFixedString(string expected, Func<char, bool> terminal, TokenType tokenType)
        {
            // Compares expected.Length characters of Text from Position against expected from
            // index 0. A match here is not enough on its own: the terminal check below must also
            // agree.
            if (string.Compare(Text, Position, expected, 0, expected.Length, ignoreCase : true) == 0)
            {
                // The length test comes first, so terminal is only asked about a character that
                // exists. A keyword that ends the text, such as 'Health' as the last word, matches
                // without any lookahead.
                if (Text.Length == Position + expected.Length || terminal(Text[Position + expected.Length]))
                {
                    var start = Position;
                    Position += expected.Length;
                    SetToken(tokenType, start, Position);
                    return true;
                }
            }

            return false;
        }

        bool ParseEndOfExpression()
        {
            if (AtEnd)
            {
                // Start and end are equal, so Token.Text is empty and both offsets point at the
                // end of the text.
                SetToken(TokenType.EndOfExpression, Position, Position);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called after Position has moved past the token, so both offsets record the token's end,
        /// not its start.
        /// </summary>
        void SetToken(TokenType type, int start, int end)
        {
            Token.TokenType = type;
            // Requires start <= end <= Text.Length. For Unknown, the Math.Min in MoveNext keeps
            // end inside the text, and a keyword match implies its full length fits.
            Token.Text = Text.Substring(start, end - start);
            Token.Line = LineNumber;
            // For 'If x', Position is 2 after the If match, so OffsetInText is 2. Outcomes that do
            // not move Position first (Eval, Unknown, EndOfExpression) record their start instead.
            Token.OffsetInText = Position;
            Token.OffsetInLine = (Position - LineStart);
        }

        /// <summary>
        /// Newlines bump the line counter and reset LineStart so that OffsetInLine stays
        /// column-relative. The '\n' case uses continue to skip the shared Position += 1 below.
        /// </summary>
        void SkipWhitespace()
        {
            bool valid = true;
            while (valid && !AtEnd)
            {
                // The AtEnd test in the while condition keeps this indexer in range.
                switch (Text[Position])
                {
                    case '\t':
                    case '\x000B':
                    // '\r' is ordinary whitespace and never bumps the line, so a '\r\n' ending
                    // counts as one line through its '\n'.
                    case '\r':
                    case ' ':
                        // break leaves the switch and reaches the shared Position += 1 after it.
                        break;

                    case '\n':
                        Position++;
                        // Only this branch advances LineNumber. No matcher accepts '\n', so
                        // newlines can only be passed here between tokens.
                        LineNumber++;
                        LineStart = Position;
                        continue;

                    default:
                        // Characters not listed above, such as form feed or non-ASCII spaces, end
                        // the skip unconsumed and then fall to the matchers, where they become
                        // Unknown.
                        valid = false;
                        continue;
                }

                Position += 1;
            }
        }

        /// <summary>
        /// Only the plain ASCII ranges count. An accented letter neither starts a String nor blocks
        /// a keyword, so 'Healthé' lexes as Health followed by an Unknown.
        /// </summary>
        static bool IsAsciiLetter(char c) => 'a' <= c && c <= 'z' || 'A' <= c && c <= 'Z';
        /// <summary>
        /// Only ParseString uses this, for characters after the first. Keywords test IsAsciiLetter
        /// alone as their terminator, which is why a digit ends a keyword but continues a String.
        /// </summary>
        static bool IsAsciiLetterNumber(char c) => IsAsciiLetter(c) || '0' <= c && c <= '9';

        /// <summary>
        /// Gives the display text for a token type in error messages. Any enum member not listed
        /// throws, so new TokenType values need a case here.
        /// </summary>
        public static string Format(TokenType tokenType)
        {
            // Returns the canonical spelling, not what the formula contained. Token.Text keeps the
            // source casing when the exact text is needed.
            switch (tokenType)
            {
                case TokenType.Eval:                            return EvalPrefix;
                // Value-carrying types return a lowercase category name instead of literal text,
                // since their text differs from token to token.
                case TokenType.Integer:                         return "integer";
                case TokenType.HexInteger:                      return "hexinteger";
                case TokenType.String:                          return "string";
                case TokenType.Plus:                            return "+";
                case TokenType.Minus:                           return "-";
                case TokenType.Slash:                           return "/";
                case TokenType.Star:                            return "*";
                case TokenType.Percent:                         return "%";
                case TokenType.Exclamation:                     return "!";
                case TokenType.Equals:                          return "=";
                case TokenType.PlusEquals:                      return "+=";
                case TokenType.MinusEquals:                     return "-=";
                case TokenType.StarEquals:                      return "*=";
                case TokenType.SlashEquals:                     return "/=";
                case TokenType.PercentEquals:                   return "%=";
                case TokenType.EqualsEquals:                    return "==";
                case TokenType.NotEquals:                       return "!=";
                case TokenType.LessThan:                        return "<";
                case TokenType.LessThanEqual:                   return "<=";
                case TokenType.GreaterThan:                     return ">";
                case TokenType.GreaterThanEqual:                return ">=";
                case TokenType.BoolAnd:                         return "&&";
                case TokenType.BoolOr:                          return "||";
                case TokenType.Comma:                           return ",";
                case TokenType.Semicolon:                       return ";";
                case TokenType.Period:                          return ".";
                case TokenType.Pipe:                            return "|";
                // Escaped so the message shows a single double-quote character.
                case TokenType.DoubleQuote:                     return "\"";
                case TokenType.ParenthesisOpen:                 return "(";
                case TokenType.ParenthesisClose:                return ")";
                case TokenType.SquareBracketOpen:               return "[";
                case TokenType.SquareBracketClose:              return "]";
                case TokenType.If:                              return "If";
                case TokenType.Then:                            return "Then";
                case TokenType.Else:                            return "Else";
                case TokenType.Creatures:                       return "Creatures";
                case TokenType.LaneEnchantments:                return "LaneEnchantments";
                case TokenType.PlayerModifiers:                 return "PlayerModifiers";
                case TokenType.Actor:                           return "Actor";
                case TokenType.Target:                          return "Target";
                case TokenType.OriginalTarget:                  return "OriginalTarget";
                case TokenType.OriginalTargetLane:              return "OriginalTargetLane";
                case TokenType.OriginalSourceLane:              return "OriginalSourceLane";
                case TokenType.ActivatingAbility:               return "ActivatingAbility";
                case TokenType.AbilitySource:                   return "AbilitySource";
                case TokenType.OccupyingCreature:               return "OccupyingCreature";
                case TokenType.TurnNumber:                      return "TurnNumber";
                case TokenType.Graveyard:                       return "Graveyard";
                case TokenType.Library:                         return "Library";
                case TokenType.Hand:                            return "Hand";
                // Returns the keyword formulas actually contain, 'Occupied', rather than the enum
                // member name.
                case TokenType.ActorOccupied:                   return "Occupied";
                case TokenType.Players:                         return "Players";
                case TokenType.SelectedEntity:                  return "SelectedEntity";
                case TokenType.Level:                           return "Level";
                case TokenType.StartingTeam:                    return "StartingTeam";
                case TokenType.LaneCount:                       return "LaneCount";
                case TokenType.ManaColorBlue:                   return "ManaColorBlue";
                case TokenType.ManaColorRed:                    return "ManaColorRed";
                case TokenType.ManaColorYellow:                 return "ManaColorYellow";
                case TokenType.ManaColorGreen:                  return "ManaColorGreen";
                case TokenType.ManaColorPurple:                 return "ManaColorPurple";
                case TokenType.ManaColorOrange:                 return "ManaColorOrange";
                case TokenType.MatchType:                       return "MatchType";
                case TokenType.MatchTypeNone:                   return "MatchTypeNone";
                case TokenType.CardTypeCreature:                return "CardTypeCreature";
                case TokenType.CardTypeSpell:                   return "CardTypeSpell";
                case TokenType.CardTypeLaneEnchantment:         return "CardTypeLaneEnchantment";
                case TokenType.CardTypeArtifact:                return "CardTypeArtifact";
                case TokenType.CardTypeItem:                    return "CardTypeItem";
                case TokenType.CardTypePath:                    return "CardTypePath";
                case TokenType.CardTypePower:                   return "CardTypePower";
                case TokenType.CardTypePlayer:                  return "CardTypePlayer";
                case TokenType.IsPlatformWindows:               return "IsPlatformWindows";
                case TokenType.IsPlatformOsx:                   return "IsPlatformOsx";
                case TokenType.IsPlatformWeb:                   return "IsPlatformWeb";
                case TokenType.IsPlatformAndroid:               return "IsPlatformAndroid";
                case TokenType.IsPlatformiOS:                   return "IsPlatformiOS";
                case TokenType.Attack:                          return "Attack";
                case TokenType.CastingCost:                     return "CastingCost";
                case TokenType.Energy:                          return "Energy";
                case TokenType.Health:                          return "Health";
                case TokenType.HealthMax:                       return "HealthMax";
                case TokenType.Lane:                            return "Lane";
                case TokenType.LaneIid:                         return "LaneIid";
                case TokenType.LaneEnchantment:                 return "LaneEnchantment";
                case TokenType.HasLaneEnchantment:              return "HasLaneEnchantment";
                case TokenType.Lanes:                           return "Lanes";
                case TokenType.IsCurrentTurn:                   return "IsCurrentTurn";
                case TokenType.IsInGraveyard:                   return "IsInGraveyard";
                case TokenType.GraveyardCardsAbove :            return "GraveyardCardsAbove";
                case TokenType.HasCreatureInLane:               return "HasCreatureInLane";
                case TokenType.Controller:                      return "Controller";
                case TokenType.Path:                            return "Path";
                case TokenType.Power:                           return "Power";
                case TokenType.HasCreatureKilledDuringOpponentsTurn: return "HasCreatureKilledDuringOpponentsTurn";
                case TokenType.TurnCreated:                     return "TurnCreated";
                case TokenType.BurnColor:                       return "BurnColor";
                // The returned text differs from the lexed keyword
                // "CreaturesCreatedThisTurnCount"; messages will show this spelling.
                case TokenType.CreaturesCreatedThisTurnCount:   return "CreatureCreatedThisTurnCount";
                case TokenType.AttackedThisTurn:                return "AttackedThisTurn";
                case TokenType.MovedThisTurn:                   return "MovedThisTurn";
                case TokenType.LibraryCardTop:                  return "LibraryCardTop";
                case TokenType.LibraryCardTopCardData:          return "LibraryCardTopCardData";
                case TokenType.Mana:                            return "Mana";
                case TokenType.PlayerIndex:                     return "PlayerIndex";
                case TokenType.IsPlayer:                        return "IsPlayer";
                case TokenType.CardArt:                         return "CardArt";
                case TokenType.DisplayName:                     return "DisplayName";
                // The lexed keyword is "Values", but this returns "AbilityValues".
                case TokenType.AbilityValues:                   return "AbilityValues";
                case TokenType.IsStartingTeam:                  return "IsStartingTeam";
                case TokenType.HasBrokenStealth:                return "HasBrokenStealth";
                case TokenType.CardType:                        return "CardType";
                case TokenType.Depletion:                       return "Depletion";
                case TokenType.Iid:                             return "Iid";
                case TokenType.Exclude:                         return "Exclude";
                case TokenType.LoadValueStoreLong:              return "LoadValueStoreLong";
                case TokenType.StoreValueStoreLong:             return "StoreValueStoreLong";
                case TokenType.Count:                           return "Count";
                case TokenType.HasTags:                         return "HasTags";
                case TokenType.EffectCache:                     return "EffectCache";
                case TokenType.IsGuid:                          return "IsGuid";
                case TokenType.Min:                             return "Min";
                case TokenType.Max:                             return "Max";
                case TokenType.Clamp:                           return "Clamp";
                case TokenType.ManaCount:                       return "ManaCount";
                case TokenType.ManaGemCount:                    return "ManaGemCount";
                case TokenType.RandomInt:                       return "RandomInt";
                // As with ActorOccupied, the text is the keyword a formula uses, 'Relation',
                // rather than the enum member name.
                case TokenType.RelationKeyword:                 return "Relation";
                case TokenType.HasRelation:                     return "HasRelation";
                case TokenType.LoadLong:                        return "LoadLong";
                case TokenType.LoadString:                      return "LoadString";
                case TokenType.LoadEntity:                      return "LoadEntity";
                case TokenType.CreaturesInRange:                return "CreaturesInRange";
                case TokenType.SlowFindGameObjectByName:        return "SlowFindGameObjectByName";
                case TokenType.GetGameObject:                   return "GetGameObject";
                case TokenType.IsNull:                          return "IsNull";
                case TokenType.Guid:                            return "Guid";
                case TokenType.EquivGuid:                       return "EquivGuid";
                // Unknown and EndOfExpression have no source spelling, so their names are returned
                // as labels.
                case TokenType.Unknown:                         return "Unknown";
                case TokenType.EndOfExpression:                 return "EndOfExpression";
                default:
                    // Any token type without a case above lands here, so formatting a message for
                    // such a token raises ArgumentException instead of returning text.
                    throw new ArgumentException($"Unhandled token type: {tokenType}");
            }
        }
    }
}
