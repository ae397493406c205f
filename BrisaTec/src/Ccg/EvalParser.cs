/*
 * Turns expression strings that begin with the Eval token into trees of IEval nodes, and also
 * turns plain decimal or 0x hex numbers into long constants. Every public TryParse overload goes
 * through one shared private TryParse. That method treats null or empty text as success with a
 * null eval, builds a parser over an EvalLexer, and runs a helper chosen through a delegate. It
 * turns a caught EvalParserException into a logged error and a false result. Grammar levels call
 * downward from statement lists through if/store, BoolOr, BoolAnd, equality, relations, additive
 * and multiplicative operators to atoms, so lower levels bind tighter and binary operators group
 * to the left. Operand types are checked while parsing by casting child nodes to the IEval<T> each
 * node needs, and generic nodes are built by reflection from their children's result types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    // A recursive descent parser for expressions such as ":= 3 + 4 * 5"
    public class EvalParser
    {
        /// <summary>
        /// Returns false for null instead of throwing. It only inspects the first two characters of
        /// the raw text and does not lex, so it says nothing about whether the rest of the
        /// expression parses.
        /// </summary>
        public static bool IsEvalPrefix(string expression)
        {
            return expression != null && expression.StartsWith(":=");
        }

        /// <summary>
        /// Attempt to parse the expression as an IEval.
        /// </summary>
        public static bool TryParse(string expression, out IEval eval, out string error)
        {
            // Passes TryParseHelper, so the result is any IEval with no result-type check. Bare
            // numbers without the eval prefix fail here, unlike with the long overload.
            return TryParse(expression, out eval, out error, TryParseHelper);
        }

        /// <summary>
        ///  Attempt to parse the expression as an IEval[long].
        /// </summary>
        public static bool TryParse(string expression, out IEval<long> eval, out string error)
        {
            // Uses TryParseHelperLong, which also accepts bare decimal or 0x hex numbers without
            // the eval prefix, e.g. "42" or "0x1F" becomes a constant 42 or 31.
            return TryParseGeneric(expression, out eval, out error, TryParseHelperLong);
        }

        /// <summary>
        /// Attempt to parse the expression as an IEval[long].
        /// Errors will be logged.
        /// </summary>
        public static bool TryParse(string value, out IEval<long> eval)
        {
            string unusedError;
            // The message is discarded here; the only remaining trace of a failure is the log line
            // the shared TryParse writes when it catches an EvalParserException.
            return TryParse(value, out eval, out unusedError);
        }

        /// <summary>
        /// The parsed tree's root must cast to IEval&lt;TResult&gt;. Asking for a type the root
        /// does not implement gives false with a Cannot convert message rather than an exception.
        /// </summary>
        public static bool TryParse<TResult>(string expression, out IEval<TResult> eval, out string error)
        {
            return TryParseGeneric(expression, out eval, out error, TryParseHelperGeneric);
        }

        /// <summary>
        /// These static helpers match TryParseDelegate, so the shared TryParse can construct the
        /// parser and then run whichever instance entry point the public overload picked.
        /// </summary>
        private static bool TryParseHelper(EvalParser parser, out IEval eval, out string error)
        {
            return parser.TryParseInternal(out eval, out error);
        }

        private static bool TryParseHelperLong(EvalParser parser, out IEval<long> eval, out string error)
        {
            // This is the only entry point that falls back to number parsing when the eval prefix
            // is absent.
            return parser.TryParseLong(out eval, out error);
        }

        private static bool TryParseHelperGeneric<TResult>(EvalParser parser, out IEval<TResult> eval, out string error)
        {
            // Delegates to the typed TryParseInternal, which parses untyped first and then narrows
            // the result.
            return parser.TryParseInternal(out eval, out error);
        }

        /// <summary>
        /// Decimal parsing is tried before hex, so a string like "10" is always decimal. The hex
        /// branch needs a lowercase "0x" prefix followed by digits that fit in 64 bits.
        /// </summary>
        public static bool TryParseLongConstant(string expression, out IEval<long> eval)
        {
            // This function parses general integers, but also allows for some constant forms, such as hex values. It
            // does not accept the full eval language.

            long longValue;
            // Int64.TryParse with default styles allows an optional sign and surrounding
            // whitespace, e.g. " -7 " becomes -7.
            if (Int64.TryParse(expression, out longValue))
            {
                eval = new EvalConstant<long>(longValue);
                return true;
            }

            ulong ulongValue;
            // The prefix test is case-sensitive, so "0X10" fails. HexNumber allows no sign, so
            // "0x-1" fails too.
            if (expression.StartsWith("0x") && UInt64.TryParse(expression.Substring("0x".Length), NumberStyles.HexNumber, null, out ulongValue))
            {
                // The cast keeps the 64-bit pattern, so values above long.MaxValue come out
                // negative in an unchecked context, e.g. 0xFFFFFFFFFFFFFFFF becomes -1.
                eval = new EvalConstant<long>((long)ulongValue);
                return true;
            }

            // Fails with a null eval and no message; callers that need a message build their own,
            // as TryParseLong does.
            eval = null;
            return false;
        }

        private bool TryParseLong(out IEval<long> eval, out string error)
        {
            // see the constant parsing note under TryParseLongConstant()
            if (TryParseInternal(out eval, out error) || TryParseLongConstant(Text, out eval))
            {
                return true;
            }
            else
            {
                // Replaces any message left by TryParseInternal, so the caller sees one message
                // covering both failed attempts.
                error = string.Format("Did not begin with eval prefix and is not a basic number: {0}", Text);
                return false;
            }
        }

        /// <summary>
        /// Shared body for every public overload; TEval is either IEval or some IEval&lt;T&gt;,
        /// fixed by the delegate passed in.
        /// </summary>
        private static bool TryParse<TEval>(string expression, out TEval eval, out string error, TryParseDelegate<TEval> tryParseHelper)
        {
            // Out parameters must be assigned on every path, including the early return for empty
            // input.
            error = null;

            if (string.IsNullOrEmpty(expression))
            {
                // these are treated as valid because they are allowed to be strings that don't evaluate.
                eval = default(TEval);
                // Callers therefore get true together with a null eval for null or "", and must
                // check the eval before evaluating it.
                return true;
            }

            try
            {
                // A fresh parser is made per call because parsing consumes the lexer position and
                // nothing rewinds it.
                var parser = new EvalParser(expression);
                return tryParseHelper(parser, out eval, out error);
            }
            catch (EvalParserException e)
            {
                // Only EvalParserException and types derived from it are caught here; other
                // exception types propagate to the caller.
                error = e.Message;
                XDebug.Log("Eval parsing error: {0} in {1}", e.Message, expression);
                eval = default(TEval);
            }

            // Reached only after a caught parse exception.
            return false;
        }

        private static bool TryParseGeneric<TResult>(string expression, out IEval<TResult> eval, out string error, TryParseDelegate<IEval<TResult>> tryParseHelper)
        {
            // Narrows the delegate type to IEval<TResult> so the long and generic overloads share
            // one signature; it adds no logic of its own.
            return TryParse(expression, out eval, out error, tryParseHelper);
        }

        private bool TryParseInternal(out IEval eval, out string error)
        {
            eval = null;
            error = null;

            // A false MoveNext means the lexer produced no first token, and the method returns
            // false with a null error. A first token other than Eval returns false with a message.
            if (Lexer.MoveNext())
            {
                if (Accept(TokenType.Eval))
                {
                    // From here on, bad syntax is reported by exceptions thrown from the parse
                    // methods, not by a false return.
                    eval = ParseExpressions();
                    return true;
                }
                else
                {
                    error = string.Format("Did not begin with eval prefix: {0}", Text);
                }
            }

            return false;
        }

        private bool TryParseInternal<TResult>(out IEval<TResult> eval, out string error)
        {
            eval = null;

            IEval rawEval;
            // Parses untyped first. If that fails, its message is passed through unchanged.
            if (TryParseInternal(out rawEval, out error))
            {
                // Nothing is converted: the as-cast succeeds only if the root node's runtime type
                // implements a compatible IEval<> interface.
                eval = rawEval as IEval<TResult>;
                if (eval != null)
                {
                    return true;
                }
                else
                {
                    error = string.Format("Cannot convert {0} to IEval<{1}>", rawEval, typeof(TResult));
                }
            }

            return false;
        }

        /// <summary>
        /// Instances come only from the static TryParse, one per expression, because parsing
        /// advances Lexer and there is no reset.
        /// </summary>
        private EvalParser(string expression)
        {
            Text = expression;
            Lexer = new EvalLexer(expression);
        }

        private IEval ParseExpressions()
        {
            // Worked example: ":= 1; 2; 3" gives EvalStatements(1, [2, 3]). A single expression
            // with no Semicolon is returned unwrapped, so callers see its own IEval type.
            var expression = ParseExpression();
            var expressionsAfterFirst = new List<IEval>();
            while (Accept(TokenType.Semicolon))
            {
                expressionsAfterFirst.Add(ParseExpression());
            }

            if (expressionsAfterFirst.Count > 0)
            {
                return new EvalStatements(expression, expressionsAfterFirst);
            }
            return expression;
        }

        private IEval ParseExpression()
        {
            // Top level expression. Evaluating this is the same as evaluating the overall expression.
            IEval result;
            Token token;
            // The condition is parsed at BoolOr level, so a condition that is itself an If or a
            // store needs parentheses. Each branch is a full ParseExpression, so in "If c Then 1
            // Else 2 + 3" the Else branch is the whole 2 + 3, and nested Ifs work in either
            // branch.
            if (Accept(TokenType.If, out token))
            {
                var cond = ParseBoolOr();
                Expect(TokenType.Then);
                var lhs = ParseExpression();
                Expect(TokenType.Else);
                var rhs = ParseExpression();

                var lhsType = GetResultType(lhs);
                var rhsType = GetResultType(rhs);
                // Branch types are compared exactly, so a string branch against a long branch is
                // rejected here before any node is built.
                if (lhsType != rhsType)
                {
                    throw new EvalTypeException($"{lhs} (type {lhsType}) and {rhs} (type {rhsType} must have same type in {token}");
                }

                // EvalIfThenElse<T> is closed over the branch type by reflection. cond, lhs and
                // rhs are the constructor arguments, and Activator.CreateInstance picks the
                // constructor matching their runtime types.
                result = CreateEval(typeof(EvalIfThenElse<>), new[] { lhsType }, cond, lhs, rhs);
            }
            else if (Accept(TokenType.String, out token))
            {
                // A leading String token always commits to a store: the next token must be Equals
                // or Expect throws, because ParseAtom never accepts a bare String.
                string storeName = token.Text;
                Expect(TokenType.Equals);
                var rhs = ParseExpression();

                // The value's result type becomes T, e.g. name = 3 + 4 builds
                // EvalStore<long>(name, Add(3, 4)). The right side is a full ParseExpression, so
                // chained stores such as a = b = 1 nest to the right.
                result = CreateEval(typeof(EvalStore<>), new[] { GetResultType(rhs) }, storeName, rhs);
            }
            else
            {
                result = ParseBoolOr();
            }

            return result;
        }

        private IEval ParseBoolOr()
        {
            // Left-associative: a BoolOr b BoolOr c becomes BoolOr(BoolOr(a, b), c). The argument
            // numbers 1 and 2 in the casts only label error messages.
            var lhs = ParseBoolAnd();
            while (Accept(TokenType.BoolOr))
            {
                var rhs = ParseBoolAnd();

                // Both operands must be IEval<long>, including a left side that came from an
                // earlier BoolOr in the same chain.
                lhs = new EvalBoolOr(
                    DynamicCastOrThrow<IEval<long>>(TokenType.BoolOr, 1, lhs),
                    DynamicCastOrThrow<IEval<long>>(TokenType.BoolOr, 2, rhs));
            }

            return lhs;
        }

        private IEval ParseBoolAnd()
        {
            // Same shape as ParseBoolOr one level lower, so BoolAnd binds tighter: a BoolOr b
            // BoolAnd c groups as a BoolOr (b BoolAnd c).
            var lhs = ParseEquality();
            while (Accept(TokenType.BoolAnd))
            {
                var rhs = ParseEquality();

                lhs = new EvalBoolAnd(
                    DynamicCastOrThrow<IEval<long>>(TokenType.BoolAnd, 1, lhs),
                    DynamicCastOrThrow<IEval<long>>(TokenType.BoolAnd, 2, rhs));
            }

            return lhs;
        }

        private IEval ParseEquality()
        {
            // The comparison kind is chosen from the left operand alone. The right side is later
            // cast to that same type or rejected.
            var lhs = ParseRelation();

            // String-valued left sides use the string comparison factories.
            var lhsString = lhs as IEval<string>;
            if (lhsString != null)
            {
                return ParseEquality<string>(lhsString, EvalEqualsEqualsString.Create, EvalNotEqualsString.Create);
            }


            var lhsEntity = lhs as IEval<ISEntity>;
            if (lhsEntity != null)
            {
                return ParseEquality<ISEntity>(lhsEntity, EvalEqualsEqualsSEntity.Create, EvalEqualsEqualsSEntity.Create);
            }

            // Long is the fallback. A left side of any other type, such as a collection, passes
            // through unchanged when no EqualsEquals or NotEquals follows; it fails the cast only
            // if an operator is actually present.
            return ParseEquality<long>(lhs, EvalEqualsEquals.Create, EvalNotEquals.Create);
        }

        /// <summary>
        /// Chained comparisons reuse the same factories with the previous comparison node as the
        /// new left operand, so that node must also cast to IEval&lt;TResult&gt;.
        /// </summary>
        private IEval ParseEquality<TResult>(IEval lhs, Func<IEval<TResult>, IEval<TResult>, IEval> createEquals, Func<IEval<TResult>, IEval<TResult>, IEval> createNotEquals)
        {
            bool repeat = true;
            while (repeat)
            {
                // repeat is set again only when an operator was consumed, so the loop ends at the
                // first token that is neither EqualsEquals nor NotEquals.
                repeat = false;

                if (Accept(TokenType.EqualsEquals))
                {
                    // Right operands come from ParseRelation, so relations bind tighter than
                    // equality: a == b < c compares a with LessThan(b, c).
                    var rhs = ParseRelation();

                    lhs = createEquals(
                        DynamicCastOrThrow<IEval<TResult>>(TokenType.EqualsEquals, 1, lhs),
                        DynamicCastOrThrow<IEval<TResult>>(TokenType.EqualsEquals, 2, rhs));

                    repeat = true;
                }
                else if (Accept(TokenType.NotEquals))
                {
                    var rhs = ParseRelation();

                    lhs = createNotEquals(
                        DynamicCastOrThrow<IEval<TResult>>(TokenType.NotEquals, 1, lhs),
                        DynamicCastOrThrow<IEval<TResult>>(TokenType.NotEquals, 2, rhs));

                    repeat = true;
                }
            }

            return lhs;
        }

        private IEval ParseRelation()
        {
            // Relations group to the left like every binary level: 1 < 2 < 3 becomes
            // LessThan(LessThan(1, 2), 3). Every operand, including an earlier comparison, must be
            // IEval<long>.
            var lhs = ParseAddSubtract();

            bool repeat = true;
            while (repeat)
            {
                repeat = false;

                // Each branch handles one operator token, and the checks run in a fixed order;
                // only the token that is present is consumed.
                if (Accept(TokenType.LessThan))
                {
                    var rhs = ParseAddSubtract();

                    lhs = new EvalLessThan(
                        DynamicCastOrThrow<IEval<long>>(TokenType.LessThan, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.LessThan, 2, rhs));

                    repeat = true;
                }
                else if (Accept(TokenType.LessThanEqual))
                {
                    var rhs = ParseAddSubtract();

                    lhs = new EvalLessThanEquals(
                        DynamicCastOrThrow<IEval<long>>(TokenType.LessThanEqual, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.LessThanEqual, 2, rhs));

                    repeat = true;
                }
                else if (Accept(TokenType.GreaterThan))
                {
                    var rhs = ParseAddSubtract();

                    lhs = new EvalGreaterThan(
                        DynamicCastOrThrow<IEval<long>>(TokenType.GreaterThan, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.GreaterThan, 2, rhs));

                    repeat = true;
                }
                else if (Accept(TokenType.GreaterThanEqual))
                {
                    var rhs = ParseAddSubtract();

                    lhs = new EvalGreaterThanEquals(
                        DynamicCastOrThrow<IEval<long>>(TokenType.GreaterThanEqual, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.GreaterThanEqual, 2, rhs));

                    repeat = true;
                }
            }

            return lhs;
        }

        private IEval ParseAddSubtract()
        {
            // Worked example ":= 3 + 4 * 5": ParseFactor returns 3, Plus is accepted, and the next
            // ParseFactor consumes 4 * 5 as a unit, giving Add(3, Multiply(4, 5)). "10 - 3 - 2"
            // gives Subtract(Subtract(10, 3), 2).
            var lhs = ParseFactor();

            bool repeat = true;
            while (repeat)
            {
                repeat = false;

                if (Accept(TokenType.Plus))
                {
                    var rhs = ParseFactor();

                    lhs = new EvalAdd(
                        DynamicCastOrThrow<IEval<long>>(TokenType.Plus, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.Plus, 2, rhs));

                    repeat = true;
                }
                else if (Accept(TokenType.Minus))
                {
                    var rhs = ParseFactor();

                    lhs = new EvalSubtract(
                        DynamicCastOrThrow<IEval<long>>(TokenType.Minus, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.Minus, 2, rhs));

                    repeat = true;
                }
            }

            return lhs;
        }

        private IEval ParseFactor()
        {
            // Operands here are atoms, so unary minus and Exclamation bind tighter than Star,
            // Slash and Percent, e.g. -2 * 3 is Multiply(-2, 3).
            var lhs = ParseAtom();

            bool repeat = true;
            while (repeat)
            {
                repeat = false;

                if (Accept(TokenType.Star))
                {
                    var rhs = ParseAtom();

                    lhs = new EvalMultiply(
                        DynamicCastOrThrow<IEval<long>>(TokenType.Star, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.Star, 2, rhs));

                    repeat = true;
                }
                else if (Accept(TokenType.Slash))
                {
                    var rhs = ParseAtom();

                    lhs = new EvalDivide(
                        DynamicCastOrThrow<IEval<long>>(TokenType.Slash, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.Slash, 2, rhs));

                    repeat = true;
                }
                else if (Accept(TokenType.Percent))
                {
                    var rhs = ParseAtom();

                    lhs = new EvalModulo(
                        DynamicCastOrThrow<IEval<long>>(TokenType.Percent, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.Percent, 2, rhs));

                    repeat = true;
                }
            }

            return lhs;
        }

        private IEval ParseAtom()
        {
            // Most matches will return early. If there's a match, we're done, we don't need to spell out when the
            // match was.
            Token token;
            // Parentheses restart at ParseExpression, so If and store forms are allowed inside
            // them. A Semicolon list is not allowed, because ParseExpressions is not called here.
            if (Accept(TokenType.ParenthesisOpen))
            {
                var expr = ParseExpression();
                Expect(TokenType.ParenthesisClose);
                return expr;
            }

            if (Accept(TokenType.LoadLong))
            {
                // load_long ( string )
                Expect(TokenType.ParenthesisOpen);
                // The name must be a String token, not an expression, so load names are fixed when
                // the text is parsed.
                Expect(TokenType.String, out token);
                Expect(TokenType.ParenthesisClose);
                return new EvalLoadLong(token.Text);
            }

            if (Accept(TokenType.LoadString))
            {
                Expect(TokenType.ParenthesisOpen);
                Expect(TokenType.String, out token);
                Expect(TokenType.ParenthesisClose);
                return new EvalLoadString(token.Text);
            }

            if (Accept(TokenType.LoadEntity))
            {
                Expect(TokenType.ParenthesisOpen);
                Expect(TokenType.String, out token);
                Expect(TokenType.ParenthesisClose);
                return new EvalLoadEntity(token.Text);
            }

            // index atom
            if (Accept(TokenType.Integer, out token))
            {
                // The Integer token text goes straight to long.Parse; a literal above
                // long.MaxValue makes it throw OverflowException.
                return new EvalConstant<long>(long.Parse(token.Text));
            }

            if (Accept(TokenType.HexInteger, out token))
            {
                // The 0x prefix is stripped first because HexNumber parsing does not accept it.
                // HexNumber reads the digits as a 64-bit pattern, so "0xFFFFFFFFFFFFFFFF" gives
                // -1, the same value TryParseLongConstant reaches through ulong.
                return new EvalConstant<long>(long.Parse(token.Text.Substring("0x".Length), NumberStyles.HexNumber));
            }

            if (Accept(TokenType.ActorOccupied))
            {
                return new EvalActorOccupied();
            }

            if (Accept(TokenType.TurnNumber))
            {
                return new EvalTurnNumber();
            }

            // unary operators
            if (Accept(TokenType.Minus))
            {
                // A Minus directly before an Integer literal folds into a negative constant: -5
                // becomes EvalConstant(-5), not UnaryMinus(5). This also lets 3 - -2 parse as
                // Subtract(3, -2).
                if (Accept(TokenType.Integer, out token))
                {
                    return new EvalConstant<long>(-long.Parse(token.Text));
                }

                // Otherwise the operand is one atom with its suffixes, so -(1 + 2) negates the
                // parenthesised sum, while -1 + 2 negates only the 1.
                var unaryMinus = ParseAtom();
                return new EvalUnaryMinus(DynamicCastOrThrow<IEval<long>>(unaryMinus, string.Format("Failed to convert {0} to {1} for unary minus", unaryMinus, typeof(IEval<long>))));

            }

            if (Accept(TokenType.Exclamation))
            {
                // Exclamation also takes a single atom that must be IEval<long>, so !a == b
                // compares Not(a) with b.
                var subExpression = ParseAtom();
                return new EvalNot(DynamicCastOrThrow<IEval<long>>(subExpression, string.Format("Failed to convert {0} to {1} for !", subExpression, typeof(IEval<long>))));
            }

            if (Accept(TokenType.Actor))
            {
                // Entity keywords go through ParseEntity so that an optional Period and property
                // may follow.
                return ParseEntity(new EvalActor());
            }

            // target keyword
            if (Accept(TokenType.Target))
            {
                return ParseEntity(new EvalTarget());
            }

            // original source lane keyword
            if (Accept(TokenType.OriginalSourceLane))
            {
                // The two lane keywords return plain nodes; no property suffix is parsed after
                // them.
                return new EvalOriginalSourceLane();
            }

            // original target lane keyword
            if (Accept(TokenType.OriginalTargetLane))
            {
                return new EvalOriginalTargetLane();
            }

            // original target keyword
            if (Accept(TokenType.OriginalTarget))
            {
                return ParseEntity(new EvalOriginalTarget());
            }

            // ability source
            if (Accept(TokenType.AbilitySource))
            {
                return ParseEntity(new EvalAbilitySource());
            }

            if (Accept(TokenType.ActivatingAbility))
            {
                // ActivatingAbility uses the ability suffix parser, which knows only
                // AbilityValues.
                return ParseAbility(new EvalActivatingAbility());
            }

            if (Accept(TokenType.OccupyingCreature))
            {
                return ParseEntity(new EvalOccupyingCreature());
            }

            // creatures keyword
            if (Accept(TokenType.Creatures))
            {
                // Collection keywords go through ParseCollection for optional filters and an
                // optional square-bracket subscript.
                return ParseCollection(new EvalCreatures());
            }

            if (Accept(TokenType.LaneEnchantments))
            {
                return ParseCollection(new EvalLaneEnchantments());
            }

            if (Accept(TokenType.PlayerModifiers))
            {
                return ParseCollection(new EvalPlayerModifiers());
            }

            if (Accept(TokenType.Graveyard))
            {
                return ParseCollection(new EvalGraveyard());
            }

            if (Accept(TokenType.Hand))
            {
                return ParseCollection(new EvalHand());
            }

            if (Accept(TokenType.Players))
            {
                return ParseCollection(new EvalPlayers());
            }

            if (Accept(TokenType.StartingTeam))
            {
                return new EvalStartingTeam();
            }

            if (Accept(TokenType.LaneCount))
            {
                return new EvalLaneCount();
            }

            if (Accept(TokenType.ManaColorBlue))
            {
                // Mana colour keywords are ManaType values cast to long, so they mix with any
                // other long operand.
                return new EvalConstant<long>((long)ManaType.Blue);
            }

            if (Accept(TokenType.ManaColorRed))
            {
                return new EvalConstant<long>((long)ManaType.Red);
            }

            if (Accept(TokenType.ManaColorYellow))
            {
                return new EvalConstant<long>((long)ManaType.Yellow);
            }

            if (Accept(TokenType.ManaColorGreen))
            {
                return new EvalConstant<long>((long)ManaType.Green);
            }

            if (Accept(TokenType.ManaColorOrange))
            {
                return new EvalConstant<long>((long)ManaType.Orange);
            }

            if (Accept(TokenType.ManaColorPurple))
            {
                return new EvalConstant<long>((long)ManaType.Purple);
            }

            if (Accept(TokenType.MatchType))
            {
                // MatchType is read when the node is evaluated, whereas MatchTypeNone is a fixed
                // constant.
                return new EvalMatchType();
            }

            if (Accept(TokenType.MatchTypeNone))
            {
                return new EvalConstant<long>((long)MatchType.None);
            }

            if (Accept(TokenType.CardTypeCreature))
            {
                // Card type keywords are CardType values cast to long.
                return new EvalConstant<long>((long)CardType.Creature);
            }

            if (Accept(TokenType.CardTypeSpell))
            {
                return new EvalConstant<long>((long)CardType.Spell);
            }

            if (Accept(TokenType.CardTypeLaneEnchantment))
            {
                return new EvalConstant<long>((long)CardType.LaneEnchantment);
            }

            if (Accept(TokenType.CardTypeArtifact))
            {
                return new EvalConstant<long>((long)CardType.Artifact);
            }

            if (Accept(TokenType.CardTypeItem))
            {
                return new EvalConstant<long>((long)CardType.Item);
            }

            if (Accept(TokenType.CardTypePath))
            {
                return new EvalConstant<long>((long)CardType.Path);
            }

            if (Accept(TokenType.CardTypePower))
            {
                return new EvalConstant<long>((long)CardType.Power);
            }

            if (Accept(TokenType.CardTypePlayer))
            {
                return new EvalConstant<long>((long)CardType.Player);
            }

            if (Accept(TokenType.CardTypeBrand))
            {
                return new EvalConstant<long>((long)CardType.Brand);
            }

            if (Accept(TokenType.CardTypeWild))
            {
                return new EvalConstant<long>((long)CardType.Wild);
            }

            if (Accept(TokenType.IsPlatformWindows))
            {
                // The platform is checked here, while parsing, and baked into a 0 or 1 constant,
                // so a parsed tree keeps the answer for the platform it was parsed on. Each check
                // compares against a single RuntimePlatform value, so the Unity editor yields 0
                // for all of them.
                return new EvalConstant<long>(UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer ? 1 : 0);
            }

            if (Accept(TokenType.IsPlatformOsx))
            {
                return new EvalConstant<long>(UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer ? 1 : 0);
            }

            if (Accept(TokenType.IsPlatformWeb))
            {
                return new EvalConstant<long>(UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WebGLPlayer ? 1 : 0);
            }

            if (Accept(TokenType.IsPlatformAndroid))
            {
                return new EvalConstant<long>(UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android ? 1 : 0);
            }

            if (Accept(TokenType.IsPlatformiOS))
            {
                return new EvalConstant<long>(UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer ? 1 : 0);
            }

            if (Accept(TokenType.SelectedEntity))
            {
                return new EvalSelectedEntity();
            }

            if (Accept(TokenType.GetGameObject))
            {
                Expect(TokenType.ParenthesisOpen);
                var subexpression0 = ParseExpression();
                // The argument is a full expression that must be an IEval<IEntity>, which is a
                // different interface from the ISEntity used by entity keywords.
                var result = new EvalGetGameObject(DynamicCastOrThrow<IEval<IEntity>>(TokenType.GetGameObject, 1, subexpression0));
                Expect(TokenType.ParenthesisClose);
                return result;
            }

            if (Accept(TokenType.Min))
            {
                Expect(TokenType.ParenthesisOpen);
                IEval<long> subexpression0;
                List<IEval<long>> subexpressions;
                // Min and Max share ParseMinMaxArguments: one required argument, with further ones
                // separated by Pipe.
                ParseMinMaxArguments(TokenType.Min, out subexpression0, out subexpressions);
                var result = new EvalMin(subexpression0, subexpressions);
                Expect(TokenType.ParenthesisClose);
                return result;
            }

            if (Accept(TokenType.Max))
            {
                Expect(TokenType.ParenthesisOpen);
                IEval<long> subexpression0;
                List<IEval<long>> subexpressions;
                ParseMinMaxArguments(TokenType.Max, out subexpression0, out subexpressions);
                var result = new EvalMax(subexpression0, subexpressions);
                Expect(TokenType.ParenthesisClose);
                return result;
            }

            if (Accept(TokenType.Clamp))
            {
                Expect(TokenType.ParenthesisOpen);
                var value = ParseExpression();
                Expect(TokenType.Pipe);
                var min = ParseExpression();
                Expect(TokenType.Pipe);
                var max = ParseExpression();
                // Clamp takes exactly three Pipe-separated expressions, in the order value, min,
                // max. A fourth Pipe fails at the following Expect for ParenthesisClose.
                var result = new EvalClamp(
                    DynamicCastOrThrow<IEval<long>>(TokenType.Clamp, 1, value),
                    DynamicCastOrThrow<IEval<long>>(TokenType.Clamp, 2, min),
                    DynamicCastOrThrow<IEval<long>>(TokenType.Clamp, 3, max));
                Expect(TokenType.ParenthesisClose);
                return result;
            }

            if (Accept(TokenType.RandomInt))
            {
                Expect(TokenType.ParenthesisOpen);
                if (Accept(TokenType.ParenthesisClose))
                {
                    // An empty argument list means the range 0 to long.MaxValue with increment 0.
                    return new EvalRandomInt(new EvalConstant<long>(0), new EvalConstant<long>(long.MaxValue), 0);
                }

                // Parsed as min, but it becomes the upper bound when no Pipe follows.
                var min = DynamicCastOrThrow<IEval<long>>(TokenType.RandomInt, 0, ParseExpression());

                IEval result;
                if (Accept(TokenType.Pipe))
                {
                    // it's start..end
                    var max = DynamicCastOrThrow<IEval<long>>(TokenType.RandomInt, 1, ParseExpression());
                    if (Accept(TokenType.Pipe))
                    {
                        // it's start..end|increment
                        Expect(TokenType.Integer, out token);
                        // The increment must be an Integer literal token, not an expression, and
                        // it must fit in an int; otherwise an ArgumentException is thrown.
                        var increment = 0;
                        if (!int.TryParse(token.Text, out increment))
                        {
                            throw new ArgumentException(string.Format("Unhandled integer value: {0}", token.Text));
                        }
                        result = new EvalRandomInt(min, max, increment);
                    }
                    else
                    {
                        // Two arguments, a | b, give that range with increment 0.
                        result = new EvalRandomInt(min, max, 0);
                    }
                }
                else
                {
                    // this will end up being optimized to simply Random.Range(0, min), as min becomes the "end" of the range
                    result = new EvalRandomInt(new EvalConstant<long>(0), min, 0);
                }

                Expect(TokenType.ParenthesisClose);
                return result;
            }

            if (Accept(TokenType.IsNull))
            {
                Expect(TokenType.ParenthesisOpen);
                // IsNull accepts an expression of any result type; no cast is applied to it.
                var result = new EvalIsNull(ParseExpression());
                Expect(TokenType.ParenthesisClose);
                return result;
            }

            if (Accept(TokenType.SlowFindGameObjectByName))
            {
                Expect(TokenType.ParenthesisOpen);
                Expect(TokenType.String, out token);
                // The name is a String literal, fixed at parse time.
                var result = new EvalSlowFindGameObjectByName(token.Text);
                Expect(TokenType.ParenthesisClose);
                return result;
            }

            if (Accept(TokenType.Count))
            {
                Expect(TokenType.ParenthesisOpen);

                var value = ParseExpression();
                var valueAsEnumerable = value as IEval<System.Collections.IEnumerable>;
                var type = GetResultType(value);
                // Count needs the argument's result type to be exactly IEnumerable<T>, so a result
                // type such as List<T> that only implements it is rejected. An accepted value is
                // wrapped in EvalEnumerableAdapater<T>, closed over T by reflection, so it can be
                // counted through the non-generic IEnumerable.
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    valueAsEnumerable = (IEval<System.Collections.IEnumerable>)CreateEval(typeof(EvalEnumerableAdapater<>), type.GetGenericArguments(), value);
                }
                else
                {
                    throw new EvalTypeException(FormatDynamicCastFailure(TokenType.Count, 1, value, typeof(IEval<System.Collections.IEnumerable>)));
                }

                var result = new EvalCount(valueAsEnumerable);
                Expect(TokenType.ParenthesisClose);
                return result;
            }

            if (Accept(TokenType.Guid))
            {
                Expect(TokenType.ParenthesisOpen);
                Expect(TokenType.HexInteger, out token);
                Expect(TokenType.ParenthesisClose);
                // Convert.ToUInt64 with base 16 accepts a leading 0x, so the HexInteger token text
                // is used unchanged.
                return new EvalConstant<GUID>(new GUID(Convert.ToUInt64(token.Text, 16)));
            }

            // No atom matched. The error reports the current token, which has not been consumed.
            throw new ExpectedTokenException("something", Lexer.Token);
        }

        private IEval ParseEntity(IEval<ISEntity> entity)
        {
            // Without a Period the entity itself is returned. Properties that yield another entity
            // recurse into ParseEntity, so chains such as Target.Controller.Health parse; every
            // other property ends the chain.
            if (Accept(TokenType.Period))
            {

                if (Accept(TokenType.IsAlive))
                {
                    return new EvalIsAlive(entity);
                }

                if (Accept(TokenType.Attack))
                {
                    return new EvalPropertyAttack(entity);
                }

                if (Accept(TokenType.Energy))
                {
                    return new EvalPropertyEnergy(entity);
                }

                if (Accept(TokenType.Health))
                {
                    return new EvalPropertyHealth(entity);
                }

                if (Accept(TokenType.HealthMax))
                {
                    return new EvalPropertyHealthMax(entity);
                }

                if (Accept(TokenType.CastingCost))
                {
                    return new EvalPropertyCastingCost(entity);
                }

                if (Accept(TokenType.BurnColor))
                {
                    return new EvalPropertyBurnColor(entity);
                }

                if (Accept(TokenType.HasTags))
                {
                    // Tags are separated by Pipe and kept in a List in written order, duplicates
                    // included. Collection filtering uses a HashSet instead.
                    Expect(TokenType.ParenthesisOpen);
                    Token token;
                    ExpectTag(out token);
                    var tags = new List<string>();
                    tags.Add(token.Text);
                    while (Accept(TokenType.Pipe))
                    {
                        ExpectTag(out token);
                        tags.Add(token.Text);
                    }
                    Expect(TokenType.ParenthesisClose);
                    return new EvalPropertyHasTags(entity, tags.ToArray());
                }

                if (Accept(TokenType.EffectCache))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Token effectKindToken;
                    Expect(TokenType.String, out effectKindToken);
                    // The String token must name a CardEffect.EffectCache member, parsed through
                    // EnumUtil.
                    var kind = ParseEffectCache(effectKindToken);
                    Expect(TokenType.ParenthesisClose);
                    return new EvalPropertyEffectCache(entity, kind);
                }

                if (Accept(TokenType.Lane))
                {
                    return new EvalPropertyLane(entity);
                }

                if (Accept(TokenType.LaneIid))
                {
                    return new EvalPropertyLaneIid(entity);
                }

                if (Accept(TokenType.OpposingPlayer))
                {
                    return ParseEntity(new EvalPropertyOpposingPlayer(entity));
                }

                if (Accept(TokenType.CreaturesInRange))
                {
                    Expect(TokenType.ParenthesisOpen);
                    var range = ParseExpression();
                    Expect(TokenType.ParenthesisClose);
                    // The range is a parenthesised long expression. The resulting collection can
                    // take filters and a subscript like any other collection.
                    return ParseCollection(new EvalCreaturesInRange(entity, DynamicCastOrThrow<IEval<long>>(TokenType.CreaturesInRange, 1, range)));
                }

                if (Accept(TokenType.IsCurrentTurn))
                {
                    return new EvalPropertyIsCurrentTurn(entity);
                }

                if (Accept(TokenType.Creatures))
                {
                    return ParseCollection(new EvalPropertyCreatures(entity));
                }

                if (Accept(TokenType.LaneEnchantments))
                {
                    return ParseCollection(new EvalPropertyLaneEnchantments(entity));
                }

                if (Accept(TokenType.PlayerModifiers))
                {
                    return ParseCollection(new EvalPropertyPlayerModifiers(entity));
                }

                if (Accept(TokenType.Graveyard))
                {
                    return ParseCollection(new EvalPropertyGraveyard(entity));
                }

                if (Accept(TokenType.Hand))
                {
                    return ParseCollection(new EvalPropertyHand(entity));
                }

                if (Accept(TokenType.Library))
                {
                    return ParseCollection(new EvalPropertyLibrary(entity));
                }

                if (Accept(TokenType.IsInGraveyard))
                {
                    return new EvalPropertyIsInGraveyard(entity);
                }

                if (Accept(TokenType.GraveyardCardsAbove))
                {
                    return ParseCollection(new EvalPropertyGraveyardCardsAbove(entity));
                }

                if (Accept(TokenType.HasCreatureInLane))
                {
                    return new EvalPropertyHasCreatureInLane(entity);
                }

                if (Accept(TokenType.HasLaneEnchantment))
                {
                    return new EvalPropertyHasLaneEnchantment(entity);
                }

                if (Accept(TokenType.LaneEnchantment))
                {
                    return ParseEntity(new EvalPropertyLaneEnchantment(entity));
                }

                if (Accept(TokenType.Lanes))
                {
                    return ParseCollection(new EvalPropertyLanes(entity));
                }

                if (Accept(TokenType.Controller))
                {
                    return ParseEntity(new EvalPropertyController(entity));
                }

                if (Accept(TokenType.Path))
                {
                    return ParseEntity(new EvalPropertyPath(entity));
                }

                if (Accept(TokenType.Power))
                {
                    return ParseEntity(new EvalPropertyPower(entity));
                }

                if (Accept(TokenType.OccupyingCreature))
                {
                    return ParseEntity(new EvalOccupyingCreatureOfEntity(entity));
                }

                if (Accept(TokenType.HasCreatureKilledDuringOpponentsTurn))
                {
                    return new EvalPropertyHasCreatureKilledDuringOpponentsTurn(entity);
                }

                if (Accept(TokenType.TurnCreated))
                {
                    return new EvalPropertyTurnCreated(entity);
                }

                if (Accept(TokenType.CreaturesCreatedThisTurnCount))
                {
                    return new EvalPropertyCreaturesCreatedThisTurnCount(entity);
                }

                if (Accept(TokenType.MovedThisTurn))
                {
                    return new EvalPropertyMovedThisTurn(entity);
                }

                if (Accept(TokenType.AttackedThisTurn))
                {
                    return new EvalPropertyAttackedThisTurn(entity);
                }

                if (Accept(TokenType.LibraryCardTop))
                {
                    return ParseEntity(new EvalPropertyLibraryCardTop(entity));
                }

                if (Accept(TokenType.LibraryCardTopCardData))
                {
                    return ParseCardData(new EvalPropertyLibraryCardTopCardData(entity));
                }

                if (Accept(TokenType.HasRelation))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Token token;
                    Expect(TokenType.String, out token);
                    // Relation names are String tokens parsed as TargetFlag values and OR-ed
                    // together, so two names separated by Pipe give a set holding both flags.
                    var flagSet = ParseRelation(token);

                    while (Accept(TokenType.Pipe))
                    {
                        Expect(TokenType.String, out token);
                        flagSet |= ParseRelation(token);
                    }

                    Expect(TokenType.ParenthesisClose);

                    return new EvalPropertyHasRelation(entity, flagSet);
                }

                if (Accept(TokenType.IsGuid))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Token token;
                    Expect(TokenType.HexInteger, out token);
                    Expect(TokenType.ParenthesisClose);
                    // IsGuid tests the entity against a literal HexInteger, whereas the Guid
                    // property below reads the entity's value.
                    return new EvalPropertyIsGuid(entity, new GUID(Convert.ToUInt64(token.Text, 16)));
                }

                if (Accept(TokenType.Level))
                {
                    return new EvalPropertyLevel(entity);
                }

                if (Accept(TokenType.AbilityValue))
                {
                    // AbilityValue is recognised only to be rejected. The EvalParserException is
                    // caught by the shared TryParse and becomes the error text.
                    throw new EvalParserException("AbilityValue");
                }

                if (Accept(TokenType.ManaCount))
                {
                    Expect(TokenType.ParenthesisOpen);

                    IEval type = ParseExpression();
                    // The mana type argument can be any expression that casts to IEval<long>, not
                    // only a colour keyword.
                    var manaCount = new EvalManaCount(entity, DynamicCastOrThrow<IEval<long>>(type,
                        string.Format("Failed to convert {0} to {1} for ManaType in EvalManaCount", type, typeof(IEval<long>))));

                    Expect(TokenType.ParenthesisClose);
                    return manaCount;
                }

                if (Accept(TokenType.ManaGemCount))
                {
                    Expect(TokenType.ParenthesisOpen);

                    IEval type = ParseExpression();
                    var manaGemCount = new EvalManaGemCount(entity, DynamicCastOrThrow<IEval<long>>(type,
                        string.Format("Failed to convert {0} to {1} for ManaType in EvalManaGemCount", type, typeof(IEval<long>))));

                    Expect(TokenType.ParenthesisClose);
                    return manaGemCount;
                }

                if (Accept(TokenType.Mana))
                {
                    return new EvalPropertyMana(entity);
                }

                if (Accept(TokenType.PlayerIndex))
                {
                    return new EvalPropertyPlayerIndex(entity);
                }

                if (Accept(TokenType.IsPlayer))
                {
                    return new EvalIsPlayer(entity);
                }

                if (Accept(TokenType.CardArt))
                {
                    return new EvalPropertyCardArt(entity);
                }

                if (Accept(TokenType.DisplayName))
                {
                    return new EvalPropertyDisplayName(entity);
                }

                if (Accept(TokenType.EquivGuid))
                {
                    return new EvalPropertyEquivGuid(entity);
                }

                if (Accept(TokenType.Guid))
                {
                    return new EvalPropertyGuid(entity);
                }

                if (Accept(TokenType.Iid))
                {
                    return new EvalPropertyIid(entity);
                }

                if (Accept(TokenType.IsStartingTeam))
                {
                    return new EvalPropertyIsStartingTeam(entity);
                }

                if (Accept(TokenType.HasBrokenStealth))
                {
                    return new EvalPropertyHasBrokenStealth(entity);
                }

                if (Accept(TokenType.Depletion))
                {
                    return new EvalPropertyDepletion(entity);
                }

                if (Accept(TokenType.CardType))
                {
                    return new EvalPropertyCardType(entity);
                }

                if (Accept(TokenType.LoadValueStoreLong))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Token nameToken;
                    Expect(TokenType.String, out nameToken);
                    Expect(TokenType.ParenthesisClose);
                    // The store name is a String literal; only the entity part is an expression.
                    return new EvalLoadEntityValueStoreLong(entity, nameToken.Text);
                }

                if (Accept(TokenType.StoreValueStoreLong))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Token nameToken;
                    Expect(TokenType.String, out nameToken);
                    // Here the name and value are separated by Comma, not Pipe as in the other
                    // multi-argument forms.
                    Expect(TokenType.Comma);
                    var valueEval = ParseExpression();
                    // The stored value must be a long expression.
                    var longEval = DynamicCastOrThrow<IEval<long>>(valueEval, string.Format("Failed to convert {0} to long expression in StoreValueStoreLong", valueEval));
                    Expect(TokenType.ParenthesisClose);
                    return new EvalStoreEntityValueStoreLong(entity, nameToken.Text, longEval);
                }

                // A Period has already been consumed, so an unknown property name is an error
                // rather than a return of the bare entity.
                throw new ExpectedTokenException("Property", Lexer.Token);
            }

            return entity;
        }

        private IEval ParseAbility(IEval<SCardAbility> ability)
        {
            // Follows the ParseEntity pattern for abilities. AbilityValues is the only known
            // property, and it leads to the AbilityValue collection overload.
            if (Accept(TokenType.Period))
            {
                if (Accept(TokenType.AbilityValues))
                {
                    return ParseCollection(new EvalPropertyAbilityValues(ability));
                }

                throw new ExpectedTokenException("Property", Lexer.Token);
            }

            return ability;
        }

        private IEval ParseCardData(IEval<CardData> cardData)
        {
            if (Accept(TokenType.Period))
            {
                // Card data supports only HasTags, using the same Pipe-separated tag syntax as
                // entities.
                if (Accept(TokenType.HasTags))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Token token;
                    ExpectTag(out token);
                    var tags = new List<string>();
                    tags.Add(token.Text);
                    while (Accept(TokenType.Pipe))
                    {
                        ExpectTag(out token);
                        tags.Add(token.Text);
                    }
                    Expect(TokenType.ParenthesisClose);
                    return new EvalCardDataPropertyHasTags(cardData, tags.ToArray());
                }

                throw new ExpectedTokenException("Property", Lexer.Token);
            }

            return cardData;
        }

        private IEval ParseAbilityValue(IEval<AbilityValue> value)
        {
            // This is reached only through an AbilityValue subscript. Unlike the other suffix
            // parsers the Period is required, and the element must then be read through
            // StringKeyword or LongKeyword.
            Expect(TokenType.Period);

            if (Accept(TokenType.StringKeyword))
            {
                return new EvalAbilityValueString(value);
            }

            if (Accept(TokenType.LongKeyword))
            {
                return new EvalAbilityValueLong(value);
            }

            throw new ExpectedTokenException("ValueType", Lexer.Token);
        }

        private void ParseMinMaxArguments(TokenType tokenType, out IEval<long> subexpression0, out List<IEval<long>> subexpressions)
        {
            // In error messages the first argument is numbered 1 and each later one is
            // subexpressions.Count + 2, so with three arguments a bad third one is reported as
            // argument 3.
            subexpression0 = DynamicCastOrThrow<IEval<long>>(tokenType, 1, ParseExpression());

            subexpressions = new List<IEval<long>>();
            while (Accept(TokenType.Pipe))
            {
                subexpressions.Add(DynamicCastOrThrow<IEval<long>>(tokenType, subexpressions.Count + 2, ParseExpression()));
            }
        }

        private IEval ParseCollection(IEval<IEnumerable<ISEntity>> collection)
        {
            // Applies any number of Period-prefixed filters, each wrapping the previous
            // collection. Because the loop consumes every Period, a Period followed by anything
            // other than a filter throws, so element properties are reachable only after a
            // subscript.
            while (Accept(TokenType.Period))
            {
                Token token;
                if (Accept(TokenType.HasTags))
                {
                    Expect(TokenType.ParenthesisOpen);
                    // Duplicate tags collapse in this set.
                    var tags = new HashSet<string>();
                    ExpectTag(out token);
                    tags.Add(token.Text);
                    while (Accept(TokenType.Pipe))
                    {
                        ExpectTag(out token);
                        tags.Add(token.Text);
                    }
                    Expect(TokenType.ParenthesisClose);
                    collection = new EvalHasTags(collection, tags);
                }
                else if (Accept(TokenType.IsGuid))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Expect(TokenType.HexInteger, out token);
                    Expect(TokenType.ParenthesisClose);
                    collection = new EvalIsGuid(collection, new GUID(Convert.ToUInt64(token.Text, 16)));
                }
                else if (Accept(TokenType.EquivGuid))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Expect(TokenType.HexInteger, out token);
                    Expect(TokenType.ParenthesisClose);
                    collection = new EvalIsEquivGuid(collection, new GUID(Convert.ToUInt64(token.Text, 16)));
                }
                else if (Accept(TokenType.RelationKeyword) || Accept(TokenType.HasRelation))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Expect(TokenType.String, out token);
                    var flagSet = ParseRelation(token);

                    while (Accept(TokenType.Pipe))
                    {
                        Expect(TokenType.String, out token);
                        flagSet |= ParseRelation(token);
                    }

                    collection = new EvalRelation(collection, flagSet);
                    Expect(TokenType.ParenthesisClose);
                }
                else if (Accept(TokenType.Exclude))
                {
                    Expect(TokenType.ParenthesisOpen);
                    var expression = ParseExpression();
                    // Exclude takes one entity expression, which is removed from the filtered
                    // collection.
                    var exclude = DynamicCastOrThrow<IEval<ISEntity>>(expression, string.Format("Exclude expected an ISEntity eval, but got {0}", expression));

                    Expect(TokenType.ParenthesisClose);
                    collection = new EvalExcludeEntity(collection, exclude);
                }
                else
                {
                    throw new ExpectedTokenException("function", Lexer.Token);
                }
            }

            // The subscripted element goes to ParseEntity, so a property may follow, e.g.
            // Hand[0].Attack reads the attack of the first element.
            return ParseCollectionGeneric(collection, ParseEntity);
        }

        private IEval ParseCollection(IEval<IEnumerable<AbilityValue>> collection)
        {
            // Ability value collections take no filters, and a subscript on them must be followed
            // by ParseAbilityValue's required Period.
            return ParseCollectionGeneric(collection, ParseAbilityValue);
        }

        private IEval ParseCollectionGeneric<T>(IEval<IEnumerable<T>> collection, Func<IEval<T>,IEval> parseElement)
        {
            // Without an opening square bracket the collection is returned as is.
            IEval result = collection;

            if (Accept(TokenType.SquareBracketOpen))
            {
                // [ subexpr ] subscript
                IEval subexpr = ParseExpression();
                // The index can be any expression that casts to IEval<long>. Only one subscript is
                // parsed, and parseElement then handles the element's suffix.
                EvalSubscript<T> subscript = new EvalSubscript<T>(collection, DynamicCastOrThrow<IEval<long>>(TokenType.SquareBracketOpen, 1, subexpr));
                Expect(TokenType.SquareBracketClose);
                result = parseElement(subscript);
            }

            return result;
        }

        private static Type GetResultType(IEval eval)
        {
            // Returns the T of the first IEval<T> interface found on the node's runtime type. A
            // node that implements only the non-generic IEval throws InternalEvalParseException.
            var cardEffectInterfaces = eval.GetType().GetInterfaces();
            foreach (var type in cardEffectInterfaces)
            {
                if (type.IsGenericType && (type.GetGenericTypeDefinition() == (typeof(IEval<>))))
                    return type.GetGenericArguments() [0];
            }

            throw new InternalEvalParseException(string.Format("Failed to get eval result type out of {0}", eval));
        }

        private static IEval CreateEval(Type genericEval, Type[] genericArguments, params object[] constructorArgs)
        {
            // Example: typeof(EvalStore<>) with { typeof(long) } and the arguments ("x", rhs)
            // constructs EvalStore<long>("x", rhs). The cast to IEval relies on every node type
            // used here implementing it.
            var evalType = genericEval.MakeGenericType(genericArguments);
            return (IEval)Activator.CreateInstance(evalType, constructorArgs);
        }

        private static TResult DynamicCastOrThrow<TResult>(object o, string message) where TResult : class
        {
            // An as-cast is used for all operand type checks: a null input and a node of the wrong
            // type both throw EvalTypeException with the given message.
            var result = o as TResult;
            if (result == null)
            {
                throw new EvalTypeException(message);
            }

            return result;
        }

        private static TResult DynamicCastOrThrow<TResult>(TokenType op, int argIdx, object value) where TResult : class
        {
            // The message is formatted before the cast, even when the cast succeeds.
            return DynamicCastOrThrow<TResult>(value, FormatDynamicCastFailure(op, argIdx, value, typeof(TResult)));
        }

        private static string FormatDynamicCastFailure(TokenType op, int argIdx, object value, Type expectedType)
        {
            // Example: a string operand on the right of Plus is reported as argument 2 of Plus,
            // with the operator text from EvalLexer.Format.
            return string.Format("Cannot convert argument {0} of {1} from {2} to {3}",
                argIdx, EvalLexer.Format(op), value, expectedType);
        }

        private TargetFlagSet ParseRelation(Token token)
        {
            TargetFlag flag;
            // One String token becomes a TargetFlagSet with a single flag; callers OR several sets
            // together.
            if (BrisaTec.Util.EnumUtil.TryParse(token.Text, out flag))
            {
                return new TargetFlagSet(flag);
            }

            throw new ExpectedTokenException("Owner, Ally or Enemy", Lexer.Token);
        }

        private CardEffect.EffectCache ParseEffectCache(Token token)
        {
            CardEffect.EffectCache kind;
            if (BrisaTec.Util.EnumUtil.TryParse(token.Text, out kind))
            {
                return kind;
            }
            throw new ExpectedTokenException("Expected effect cache", Lexer.Token);
        }

        private bool Accept(TokenType tokenType)
        {
            Token token;
            // For callers that do not need the matched token's text.
            return Accept(tokenType, out token);
        }

        private bool Accept(TokenType tokenType, out Token token)
        {
            token = default(Token);

            // This is the parser's one-token lookahead. The current token is consumed only on a
            // match, so a failed Accept leaves the position unchanged and the next alternative can
            // test the same token. The return value of MoveNext is not checked.
            if (Lexer.Token.TokenType == tokenType)
            {
                token = Lexer.Token;
                Lexer.MoveNext();
                return true;
            }

            return false;
        }

        // Returns true if the current token is reserved as a tag (otherwise it is a keyword).
        // Advances to the next token when it returns true.
        private bool AcceptTag(out Token token)
        {
            token = default(Token);

            var tokenType = Lexer.Token.TokenType;
            // Whether a token counts as a tag depends on TokenType declaration order. Everything
            // up to Eval, the Comma to OriginalTargetLane range and the BoolAnd to BoolOr range
            // are refused, and any other token, keywords included, is accepted with its text as
            // the tag. Inserting or reordering TokenType members moves tokens into or out of these
            // ranges.
            if (tokenType <= TokenType.Eval
                || (TokenType.Comma <= tokenType && tokenType <= TokenType.OriginalTargetLane)
                || TokenType.BoolAnd <= tokenType && tokenType <= TokenType.BoolOr)
            {
                return false;
            }

            token = Lexer.Token;
            Lexer.MoveNext();
            return true;
        }

        private void Expect(TokenType tokenType)
        {
            Token token;
            Expect(tokenType, out token);
        }

        private void Expect(TokenType tokenType, out Token token)
        {
            // Works like Accept, but a mismatch throws ExpectedTokenException naming the wanted
            // type and the actual current token.
            if (Lexer.Token.TokenType == tokenType)
            {
                token = Lexer.Token;
                Lexer.MoveNext();
                return;
            }

            throw new ExpectedTokenException(tokenType, Lexer.Token);
        }

        // Expects a tag.
        private void ExpectTag(out Token token)
        {
            // Any token outside the ranges that AcceptTag refuses is accepted here, so keywords
            // can be used as tag names.
            if (!AcceptTag(out token))
            {
                throw new ExpectedTokenException("tag", Lexer.Token);
            }
        }

        /// <summary>
        /// Shared signature of TryParseHelper, TryParseHelperLong and TryParseHelperGeneric. It
        /// lets the shared TryParse build the parser while each public overload chooses the entry
        /// point.
        /// </summary>
        delegate bool TryParseDelegate<TEval>(EvalParser parser, out TEval eval, out string error);

        /// <summary>
        /// The full input string, kept for error messages and for TryParseLong's number fallback.
        /// </summary>
        private string Text;
        /// <summary>
        /// Holds the current token. Every Accept and Expect reads and advances it, so all parse
        /// methods share one position and must consume tokens in grammar order.
        /// </summary>
        private EvalLexer Lexer;
    }
}
