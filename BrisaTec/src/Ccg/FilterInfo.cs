/*
 * Turns free-text card search input into a tree of SearchNode objects and tests editor cards
 * against that tree. Parse pulls tokens from the text with parseToken and builds the tree with a
 * two-stack operator-precedence loop (pushOperand, pushOperator, closeParens); it inserts an And
 * between adjacent operands and fills a missing operand with an integer leaf through popEx.
 * FilterInfo.Eval wraps the card in a new CardInfo on each call, and every node in one evaluation
 * reads that CardInfo's lazily computed name, tags, card text, tooltip text and artist. Each node
 * returns an int: above zero is a match, zero or less is not, and int.MinValue marks a value that
 * does not apply to the card.
 */
using System;
using static System.String;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

	/// <summary>
	/// Holds a card filter's settings together with its parsed search tree; Eval here reads only
	/// SearchString.
	/// </summary>
	public class FilterInfo	{
	    // ***************************************
	    // PUBLIC ENUMERATIONS
	    // ***************************************

	    public enum Field {
	        Name,               // Matches the Name of the Card.
	        Tag,                // Matches the Tags of the Card.
	        CardText,           // Matches the Card Text of the Card.
	        TooltipCardText,    // Matches the Card Text of the Tooltip.
	        Artist,             // Matches the Artist of the Card.
	    }

	    // ***************************************
	    // PUBLIC MEMBERS
	    // ***************************************


	    // The flags we are filtering with.
	    public EditorFilterFlags FilterFlags;

	    // The set we are filtering.
	    public HashSet<CardSet> FilterSet;

	    // The card properties we are filtering for.
	    public SearchNode SearchString;

	    // For debugging.
	    public string dbgSearchString;
	    public int Essence;

	    /// <summary>
	    /// Wrapper for SearchNode.Eval()    
	    /// </summary>    
	    public bool Eval(EditorCardInfo info) {
	        // A null tree means no search text was given, so every card passes. Each call builds a
	        // new CardInfo, so its cached strings last for one card's evaluation only; both 0 and
	        // int.MinValue count as no match.
	        return SearchString == null ? true : SearchString.Eval(new CardInfo(info)) > 0;
	    }

	    /// <summary>
	    /// Turn a string into a FilterInfo.SearchNode.
	    /// </summary>    
	    public static SearchNode Parse(string str) {
	        // Null or empty text gives a null tree, which Eval treats as match-all.
	        // Whitespace-only text gets past this check, reads no tokens and ends as the
	        // SearchNodeInt(1) leaf from the final popEx, which also matches every card.
	        if (IsNullOrEmpty(str)) {
	            return null;
	        }

	        // Both lists are used as stacks with the top at the end: finished subtrees go on the
	        // operand stack, pending operators and open-paren markers on the operator stack.
	        List<SearchNode> operandStack = new List<SearchNode>();
	        List<SearchNode> operatorStack = new List<SearchNode>();
	        // Starting at 1 means a leading operand or a leading ! gets no implicit And in front
	        // of it.
	        int last = 1;       // 0 => previous token was an operand, 1 => previous token was an operator

	        // parseToken consumes the front of str through its ref parameter and sets it to null
	        // once the input is used up, which ends this loop.
	        while (!IsNullOrEmpty(str)) {

	            // Get the next token.
	            TokenType type;
	            object token = parseToken(ref str, out type);

	            // If there are no more tokens or it's an unknown token, just done.
	            if (token == null || type == TokenType.None) {
	                // A None token comes only from trailing whitespace or a null string, so
	                // breaking here just goes on to the final flush.
	                break;
	            }

	            // Handle the token.
	            switch (type) {
	            // A bare number is an ordinary operand. On its own it is a leaf whose value is the
	            // number, so a search of 3 matches every card and a search of 0 matches none.
	            case TokenType.Integer:
	                pushOperand(operatorStack, operandStack, new SearchNodeInt((int)token), ref last);
	                break;

	            case TokenType.Symbol:
	                switch (token as string) {
	                // An open paren right after an operand, as in a(b|c), first gets an implicit
	                // And. The marker goes straight onto the operator stack rather than through
	                // pushOperator, so nothing pending is popped ahead of it.
	                case "(":
	                    if (last == 0) {
	                        pushOperator(operatorStack, operandStack, new SearchNodeAnd(), ref last);
	                    }
	                    operatorStack.Add(new SearchNodeOpenParens());
	                    last = 1;
	                    break;

	                case ")":
	                    // A closed group leaves one finished subtree on the operand stack;
	                    // closeParens sets last to 0 so it behaves like an operand.
	                    closeParens(operatorStack, operandStack, ref last);
	                    break;

	                case "/":
	                    pushOperator(operatorStack, operandStack, new SearchNodeSlash(), ref last);
	                    break;

	                case "&":
	                // + and & are both And; parseToken hands over + only when no digit follows it.
	                case "+":
	                    pushOperator(operatorStack, operandStack, new SearchNodeAnd(), ref last);
	                    break;

	                case "|":
	                    pushOperator(operatorStack, operandStack, new SearchNodeOr(), ref last);
	                    break;

	                // ! and - are both Not. After an operand an implicit And is pushed first, so a
	                // -b reads as a And Not b.
	                case "!":
	                case "-":
	                    if (last == 0) {
	                        pushOperator(operatorStack, operandStack, new SearchNodeAnd(), ref last);
	                    }
	                    pushOperator(operatorStack, operandStack, new SearchNodeNot(), ref last);
	                    break;

	                case "=":
	                    // = and == both arrive here as "=", and <> arrives as "!=", because
	                    // parseToken normalises the spellings.
	                    pushOperator(operatorStack, operandStack, new SearchNodeEqualTo(), ref last);
	                    break;

	                case "!=":
	                    pushOperator(operatorStack, operandStack, new SearchNodeNotEqualTo(), ref last);
	                    break;

	                case ">":
	                    pushOperator(operatorStack, operandStack, new SearchNodeGreaterThan(), ref last);
	                    break;

	                case ">=":
	                    pushOperator(operatorStack, operandStack, new SearchNodeGreaterThanOrEqualTo(), ref last);
	                    break;

	                case "<":
	                    pushOperator(operatorStack, operandStack, new SearchNodeLessThan(), ref last);
	                    break;

	                case "<=":
	                    pushOperator(operatorStack, operandStack, new SearchNodeLessThanOrEqualTo(), ref last);
	                    break;

	                // Named card properties arrive as their short alias symbols, because
	                // parseToken rewrites words such as Strength or Energy to str or nrg; each
	                // becomes a leaf that reads a number from the card.
	                case "nrg":
	                    pushOperand(operatorStack, operandStack, new SearchNodeEnergy(), ref last);
	                    break;

	                case "str":
	                    pushOperand(operatorStack, operandStack, new SearchNodeStrength(), ref last);
	                    break;

	                case "hp":
	                    pushOperand(operatorStack, operandStack, new SearchNodeHealth(), ref last);
	                    break;

	                case "*":
	                    pushOperand(operatorStack, operandStack, new SearchNodeStar(), ref last);
	                    break;

	                case "blu":
	                    pushOperand(operatorStack, operandStack, new SearchNodeGem(ManaType.Blue), ref last);
	                    break;

	                case "red":
	                    pushOperand(operatorStack, operandStack, new SearchNodeGem(ManaType.Red), ref last);
	                    break;

	                case "ylw":
	                    pushOperand(operatorStack, operandStack, new SearchNodeGem(ManaType.Yellow), ref last);
	                    break;

	                case "grn":
	                    pushOperand(operatorStack, operandStack, new SearchNodeGem(ManaType.Green), ref last);
	                    break;

	                case "ora":
	                    pushOperand(operatorStack, operandStack, new SearchNodeGem(ManaType.Orange), ref last);
	                    break;

	                case "pur":
	                    pushOperand(operatorStack, operandStack, new SearchNodeGem(ManaType.Purple), ref last);
	                    break;

	                case "gem":
	                    // ManaType.Count is not below itself, so SearchNodeGem takes its summing
	                    // branch for gem.
	                    pushOperand(operatorStack, operandStack, new SearchNodeGem(ManaType.Count), ref last);
	                    break;

	                case "mana":
	                    pushOperand(operatorStack, operandStack, new SearchNodeGem(ManaType.Clear), ref last);
	                    break;

	                case "num":
	                    pushOperand(operatorStack, operandStack, new SearchNodeCount(), ref last);
	                    break;

	                case "new":
	                    pushOperand(operatorStack, operandStack, new SearchNodeNew(), ref last);
	                    break;
	                }
	                break;

	            case TokenType.Word:
	            case TokenType.QuotedString:
	                // Words and quoted strings both become text-search leaves; quoting only lets
	                // spaces, symbols and escapes into the searched text.
	                pushOperand(operatorStack, operandStack, new SearchNodeStr(token as string), ref last);
	                break;
	            }
	        }

	        // The best way to pop remaining operators and operands is to push a null operator.
	        pushOperator(operatorStack, operandStack, null, ref last);

	        // Should only be one operand left.
	        return popEx(operandStack, 1);
	    }


	    // ***************************************
	    // INTERNAL HELPER FUNCTIONS
	    // ***************************************

	    // Parser: Push an operand onto the operand stack. If the previous token was also an operand,
	    // a default And operator is pushed first so the tree stays valid.
	    private static void pushOperand(List<SearchNode> operatorStack, List<SearchNode> operandStack, SearchNode op, ref int last) {
	        // Going through pushOperator means the implicit And also completes pending operators
	        // of equal or higher precedence. In str > 3 red, the > is built as Gt(str, 3) before
	        // the And is pushed, giving And(Gt(str, 3), red).
	        if (last == 0) {
	            pushOperator(operatorStack, operandStack, new SearchNodeAnd(), ref last);
	        }

	        operandStack.Add(op);
	        // Setting last to 0 is what makes the next operand or ( insert an And.
	        last = 0;
	    }

	    // Parser: Push an operator onto the operator stack. Be careful this works with both an operator stack
	    // and an operand stack. We have to pop any higher precedence operators off the operator stack and
	    // create the operator objects.
	    private static void pushOperator(List<SearchNode> operatorStack, List<SearchNode> operandStack, SearchNode op, ref int last) {
	        SearchNode stackOp;

	        // Pop all higher precedence operators. We pass in a null op to force everything to be flushed.
	        while ((stackOp = peek(operatorStack)) != null && (op == null || op.Precedence <= stackOp.Precedence)) {
	            // A paren marker has precedence 0, below every operator, so a pushed operator
	            // never pops it; only the final null flush reaches it, and an unclosed ( is then
	            // dropped while the expression after it is kept.
	            if (stackOp is SearchNodeOpenParens) {
	                // A push won't pop these but an explicit paren will so get rid of it.
	                pop(operatorStack);
	            } else if (stackOp is SearchNodeUnaryOp) {

	                // Pop the operator off the stack.
	                SearchNodeUnaryOp unaryOp = stackOp as SearchNodeUnaryOp;
	                // The Not takes the top operand as its child; with none left it gets its
	                // DefaultValue of 0, so a trailing ! evaluates to Not(0), which is 1, a match.
	                unaryOp.Child = popEx(operandStack, unaryOp.DefaultValue);
	                pop(operatorStack);

	                // Push result onto operand stack
	                operandStack.Add(unaryOp);
	            } else
	            if (stackOp is SearchNodeBinaryOp) {

	                // Pop the operator off the stack and hook up the operands.
	                SearchNodeBinaryOp binaryOp = stackOp as SearchNodeBinaryOp;
	                // AddOperands pops this node's own operands off the operand stack, and the
	                // finished node is then pushed back as one operand.
	                binaryOp.AddOperands(operandStack);
	                pop(operatorStack);

	                // Push result onto operand stack
	                operandStack.Add(binaryOp);
	            } else {
	                // The parser puts only paren markers and unary or binary operators on this
	                // stack; breaking here leaves any other node where it is.
	                XDebug.Verify(false, "Unrecognized operator type");
	                break;
	            }
	        }

	        // A null op only flushes; nothing is pushed in its place.
	        if (op != null) {
	            operatorStack.Add(op);
	        }

	        // After any operator the next operand must not get an implicit And, hence 1.
	        last = 1;
	    }

	    // Parser: Close parenthesis. Pops all the operators up to the enclosing open parenthesis creating
	    // the operator nodes.
	    private static void closeParens(List<SearchNode> operatorStack, List<SearchNode> operandStack, ref int last) {
	        SearchNode stackOp;

	        // An empty () or a ) right after an operator has nothing to close over, so an
	        // int.MinValue leaf is pushed. A search of () alone therefore evaluates to
	        // int.MinValue and matches nothing, while an And or comparison reading it also fails.
	        if (last == 1) {
	            // Invalid operand to force stack to evaluate operators
	            operandStack.Add(new SearchNodeInt(int.MinValue));
	            last = 0;
	        }

	        // With no matching ( this loop empties the whole operator stack, so a stray ) just
	        // completes everything before it.
	        while ((stackOp = peek(operatorStack)) != null) {
	            if (stackOp is SearchNodeOpenParens) {
	                // When we find an open parens nuke it and we are done.
	                pop(operatorStack);
	                break;
	            } else if (stackOp is SearchNodeUnaryOp) {

	                // Pop the operator off the stack.
	                SearchNodeUnaryOp unaryOp = stackOp as SearchNodeUnaryOp;
	                unaryOp.Child = popEx(operandStack, unaryOp.DefaultValue);
	                pop(operatorStack);

	                // Push result onto operand stack
	                operandStack.Add(unaryOp);
	                continue;
	            } else if (stackOp is SearchNodeBinaryOp) {

	                // Pop the operator off the stack and hook up the operands.
	                SearchNodeBinaryOp binaryOp = stackOp as SearchNodeBinaryOp;
	                binaryOp.AddOperands(operandStack);
	                pop(operatorStack);

	                // Push result onto operand stack
	                operandStack.Add(binaryOp);
	                continue;
	            } else {
	                XDebug.Verify(false, "Unrecognized operator type");
	                break;
	            }
	        }

	        // The closed group counts as an operand, so a following word or ( is joined with an
	        // And: (a|b) c gives And(Or(a, b), c).
	        last = 0;
	    }



	    // ***************************************
	    // PARSER HELPER FUNCTIONS
	    // ***************************************

	    /// <summary>
	    /// Just chop apart the string into tokens.
	    /// </summary>
	    private static object parseToken(ref string str, out TokenType tokenType) {
	        // A null string is reported as no token, the same as end of input.
	        if (!XDebug.Verify(str != null)) {
	            tokenType = TokenType.None;
	            return null;
	        }

	        int ii = 0;

	        // Skip whitespace
	        while (ii < str.Length && Char.IsWhiteSpace(str[ii])) {
	            ii += 1;
	        }

	        // All whitespace?
	        if (ii >= str.Length) {
	            tokenType = TokenType.None;
	            // Setting str to null tells Parse that the input is finished.
	            str = null;
	            return null;
	        }

	        // Look at the first char
	        char ch = str[ii];

	        // Quoted string
	        if (ch == '\'' || ch == '"') {
	            // Either quote character opens a string that only the same character closes; the
	            // other quote inside it is kept as plain text.
	            tokenType = TokenType.QuotedString;
	            char chQuote = str[ii];
	            ii += 1;

	            // The builder is created only at the first backslash; strings without escapes are
	            // cut straight out with Substring. For 'it\'s' the builder starts with it, the
	            // escape adds ', the plain s is copied, and the token is it's.
	            System.Text.StringBuilder sb = null;

	            for (int jj = ii; jj < str.Length; jj++) {
	                ch = str[jj];
	                if (ch == chQuote) {
	                    string token = sb == null ? str.Substring(ii, jj - ii) : sb.ToString();
	                    // Step past the closing quote so the rest of the input starts after it.
	                    jj += 1;
	                    advance(ref str, jj);
	                    return token;
	                } else if (ch == '\\') {
	                    if (sb == null) {
	                        sb = new System.Text.StringBuilder(str.Substring(ii, jj - ii));
	                    }

	                    jj += 1;
	                    // A backslash as the last character: the text gathered so far is the token
	                    // and the input ends.
	                    if (jj >= str.Length) {
	                        // The string is improperly formed. Just return it.
	                        string token = sb == null ? str.Substring(ii, jj - 1 - ii) : sb.ToString();
	                        str = null;
	                        return token;
	                    }

	                    ch = str[jj];
	                    if (ch == '\\' || ch == '"' || ch == '\'' || ch == '/') {
	                        sb.Append(ch);
	                    } else if (ch == 'b') {
	                        sb.Append((char)8);
	                    } else if (ch == 'f') {
	                        sb.Append((char)12);
	                    } else if (ch == 'n') {
	                        sb.Append('\n');
	                    } else if (ch == 'r') {
	                        sb.Append('\r');
	                    } else if (ch == 't') {
	                        sb.Append((char)9);
	                    } else {
	                        // Any other escape letter ends the token at the text before the
	                        // backslash and sets str to null, so the rest of the search text is
	                        // not read.
	                        string token = sb == null ? str.Substring(ii, jj - 1 - ii) : sb.ToString();
	                        str = null;
	                        return token;
	                    }
	                } else if (sb != null) {
	                    // Once the builder exists, plain characters must be copied into it because
	                    // the Substring shortcut no longer applies.
	                    sb.Append(ch);
	                }
	            }

	            {
	                // No closing quote: the rest of the input, escapes applied, becomes the token
	                // and the input ends.
	                string token = sb == null ? str.Substring(ii) : sb.ToString();
	                str = null;
	                return token;
	            }
	        }

	        // Integer
	        if (Char.IsDigit(ch)) {
	            tokenType = TokenType.Integer;

	            // Digits accumulate with a cap of 100000, which also keeps iVal * 10 + 9 well
	            // inside int range. Example: 1234567 reads up to 123456, is capped to 100000 and
	            // stays there for the remaining digits.
	            int iVal = ch - '0';
	            int jj;
	            for (jj = ii + 1; jj < str.Length; jj++) {
	                ch = str[jj];
	                if (!Char.IsDigit(ch)) {
	                    break;
	                }

	                iVal = XMath.Min<int>(iVal * 10 + (ch - '0'), 100000);
	            }

	            // The integer ends at the first non-digit, so 3/4 reads as 3, then the / symbol,
	            // then 4.
	            advance(ref str, jj);
	            return iVal;
	        }

	        // Parenthesis are just passed on.
	        if (ch == '(') {
	            tokenType = TokenType.Symbol;
	            advance(ref str, ii + 1);
	            return OpenParen;
	        } else if (ch == ')') {
	            tokenType = TokenType.Symbol;
	            advance(ref str, ii + 1);
	            return CloseParen;
	        }

	        // Operators
	        if (ch == '!') {
	            tokenType = TokenType.Symbol;
	            // nextch returns '\0' past the end, so a ! at the very end of the input is a plain
	            // Not.
	            if (nextch(str, ii + 1) == '=') {
	                advance(ref str, ii + 2);
	                return NotEqual;
	            } else {
	                advance(ref str, ii + 1);
	                return Not;
	            }
	        } else if (ch == '&') {
	            tokenType = TokenType.Symbol;
	            // && and & both mean And; likewise || and | mean Or, and == and = mean EqualTo.
	            if (nextch(str, ii + 1) == '&') {
	                advance(ref str, ii + 2);
	                return And;
	            } else {
	                advance(ref str, ii + 1);
	                return And;
	            }
	        } else if (ch == '|') {
	            tokenType = TokenType.Symbol;
	            if (nextch(str, ii + 1) == '|') {
	                advance(ref str, ii + 2);
	                return Or;
	            } else {
	                advance(ref str, ii + 1);
	                return Or;
	            }
	        } else if (ch == '=') {
	            tokenType = TokenType.Symbol;
	            if (nextch(str, ii + 1) == '=') {
	                advance(ref str, ii + 2);
	                return EqualTo;
	            } else {
	                advance(ref str, ii + 1);
	                return EqualTo;
	            }
	        } else if (ch == '<') {
	            tokenType = TokenType.Symbol;
	            if (nextch(str, ii + 1) == '=') {
	                advance(ref str, ii + 2);
	                return LessThanOrEqualTo;
	            } else if (nextch(str, ii + 1) == '>') {
	                advance(ref str, ii + 2);
	                return NotEqual;
	            } else {
	                advance(ref str, ii + 1);
	                return LessThan;
	            }
	        } else if (ch == '>') {
	            tokenType = TokenType.Symbol;
	            if (nextch(str, ii + 1) == '=') {
	                advance(ref str, ii + 2);
	                return GreaterThanOrEqualTo;
	            } else {
	                advance(ref str, ii + 1);
	                return GreaterThan;
	            }
	        } else if (ch == '+') {
	            // A + or - directly followed by a digit is not a symbol; it falls through to the
	            // word scan below, so -3 becomes the search word -3 rather than Not 3.
	            if (!Char.IsDigit(nextch(str, ii + 1))) {
	                tokenType = TokenType.Symbol;
	                advance(ref str, ii + 1);
	                return Plus;
	            }
	        } else if (ch == '-') {
	            if (!Char.IsDigit(nextch(str, ii + 1))) {
	                tokenType = TokenType.Symbol;
	                advance(ref str, ii + 1);
	                return Minus;
	            }
	        } else if (ch == '/') {
	            tokenType = TokenType.Symbol;
	            advance(ref str, ii + 1);
	            return Slash;
	        } else if (ch == '*') {
	            tokenType = TokenType.Symbol;
	            advance(ref str, ii + 1);
	            return Star;
	        }

	        // Last try, just suck in a word. Our words must contain only alphanumeric characters
	        // It can however contain '/' or '*'
	        tokenType = TokenType.Word;
	        // The first character is taken unconditionally, so any character not handled above,
	        // such as # or a + before a digit, starts a word; the scan stops at the first
	        // character that is not a letter, digit, * or /.
	        int wordEnd;
	        for (wordEnd = ii + 1; wordEnd < str.Length; wordEnd++) {
	            ch = str[wordEnd];
	            if (!Char.IsLetterOrDigit(ch) && "*/".IndexOf(ch) < 0) {
	                break;
	            }
	        }

	        // Just gobble the word
	        string stoken = str.Substring(ii, wordEnd - ii);

	        // Special case. The words and, or, strength, health, blue, red, yellow, green, orange, and purple
	        // can be reduced to some symbols.
	        if (Compare(stoken, AndFull, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = And;
	        } else if (Compare(stoken, OrFull, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = Or;
	        } else if (Compare(stoken, StrengthFull, true) == 0 || Compare(stoken, StrengthAlias, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = StrengthAlias;
	        } else if (Compare(stoken, HealthFull, true) == 0 || Compare(stoken, HealthAlias, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = HealthAlias;
	        } else if (Compare(stoken, BlueFull, true) == 0 || Compare(stoken, BlueAlias, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = BlueAlias;
	        } else if (Compare(stoken, RedFull, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = RedAlias;
	        } else if (Compare(stoken, YellowFull, true) == 0 || Compare(stoken, YellowAlias, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = YellowAlias;
	        } else if (Compare(stoken, GreenFull, true) == 0 || Compare(stoken, GreenAlias, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = GreenAlias;
	        } else if (Compare(stoken, OrangeFull, true) == 0 || Compare(stoken, OrangeAlias, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = OrangeAlias;
	        } else if (Compare(stoken, PurpleFull, true) == 0 || Compare(stoken, PurpleAlias, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = PurpleAlias;
	        } else if (Compare(stoken, GemFull, true) == 0 || Compare(stoken, GemAlias, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = GemAlias;
	        } else if (Compare(stoken, ManaFull, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = ManaAlias;
	        } else if (Compare(stoken, CountFull, true) == 0 || Compare(stoken, CountAlias, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = CountAlias;
	        } else if (Compare(stoken, NewFull, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = NewAlias;
	        } else if (Compare(stoken, EnergyFull, true) == 0 || Compare(stoken, EnergyAlias, true) == 0) {
	            tokenType = TokenType.Symbol;
	            stoken = EnergyAlias;
	        }

	        // The word ends at wordEnd, so the next token starts on the character that stopped the
	        // scan.
	        advance(ref str, wordEnd);
	        return stoken;
	    }


	    /// <summary>
	    /// Advance string.
	    /// </summary>    
	    private static void advance(ref string str, int ii) {
	        // At or past the end str becomes null rather than empty, which ends Parse's loop and
	        // stops parseToken from reading any further.
	        str = ii >= str.Length ? null : str.Substring(ii);
	    }

	    /// <summary>
	    /// Safe index into a string.
	    /// </summary>    
	    private static char nextch(string str, int ii) {
	        // Returning '\0' past the end lets the two-character operator checks look ahead
	        // without bounds checks at each call site.
	        return ii >= str.Length ? '\0' : str[ii];
	    }

	    /// <summary>
	    /// Get the top operator off the stack.
	    /// </summary>    
	    private static SearchNode peek(List<SearchNode> stack) {
	        // An empty stack gives null, which ends the popping loops in pushOperator and
	        // closeParens.
	        if (stack.Count <= 0) {
	            return null;
	        } else {
	            return stack[stack.Count - 1];
	        }
	    }

	    /// <summary>
	    /// Pop an operator off the stack.
	    /// </summary>    
	    private static SearchNode pop(List<SearchNode> stack) {
	        // Popping an empty stack fails the debug check and returns null instead of throwing.
	        if (!XDebug.Verify(stack.Count > 0)) {
	            return null;
	        }
	        else {
	            SearchNode op = stack[stack.Count - 1];
	            stack.RemoveAt(stack.Count - 1);
	            return op;
	        }
	    }

	    /// <summary>
	    /// Unlike pop, an empty stack is not an error here: the missing operand is replaced by an
	    /// integer leaf with the given default, which is how each operator decides what an absent
	    /// side means.
	    /// </summary>
	    private static SearchNode popEx(List<SearchNode> stack, int defaultValue) {
	        if (stack.Count <= 0) {
	            return new SearchNodeInt(defaultValue);
	        } else {
	            SearchNode op = stack[stack.Count - 1];
	            stack.RemoveAt(stack.Count - 1);
	            return op;
	        }
	    }

	    /// <summary>
	    /// Wrapping CardData to make it easier to generically get info to filter on  
	    /// </summary>    
	    public class CardInfo {
	        /// <summary>
	        /// Only the editor card is stored; each text property is computed on first read and
	        /// kept in a field of this instance.
	        /// </summary>
	        public CardInfo(EditorCardInfo info) {
	            editorCardInfo = info;
	        }

	        public CardData Data {
	            get { return editorCardInfo.Data; }
	        }

	        public string Name {
	            get {
	                // A null field marks not yet computed; a failed lookup caches an empty string,
	                // so it is not repeated for this card.
	                if (name == null) {
	                    name = "";
	                    string str;
	                    if (Localization.TryGet(Data.name, out str)) {
	                        name = str;
	                    }
	                }

	                return name;
	            }
	        }

	        public HashSet<string> Tags {
	            get {
	                // Collects the localized tags of the card and of every card linked from an
	                // ability's tooltip GUID; tags without a localization are left out and the
	                // HashSet drops duplicates.
	                if (tags == null) {
	                    tags = new HashSet<string>();
	                    foreach (string tag in Data.TagCache) {
	                        string str;
	                        if (Localization.TryGet(tag, out str)) {
	                            tags.Add(str);
	                        }
	                    }

	                    foreach (SCardAbility ability in Data.Abilities) {
	                        if (ability.Data.CardTooltipGuid.IsValid) {
	                            CardData tooltipData = CardDatabase.Instance.GetCardData(ability.Data.CardTooltipGuid);
	                            if (tooltipData != null) {
	                                foreach (string tag in tooltipData.TagCache) {
	                                    string str;
	                                    if (Localization.TryGet(tag, out str)) {
	                                        tags.Add(str);
	                                    }
	                                }
	                            }
	                        }
	                    }
	                }

	                return tags;
	            }
	        }

	        private static string buildCardText(CardData carddata) {
	            // The lock guards the shared static cache and is held while the text is built, so
	            // each guid is built once and the Add never meets a key that is already there.
	            lock (CardFilters.cachedCardText) {
	                string cache;
	                if (!CardFilters.cachedCardText.TryGetValue(carddata.guid, out cache)) {
	                    System.Text.StringBuilder cardtextBuilder = new System.Text.StringBuilder();
	                    // The card text is rendered with a dummy activation context made from the
	                    // card data alone.
	                    SActivationContext context = CardData.CreateDummyActivationContext(carddata);
	                    CardAbilities.BuildCardText(
	                        cardtextBuilder, null, carddata, context, new SAbilities(), 0,
	                        0, 0, CardTextMaterials.Default, BuildCardTextDataBaseEditorCard.DefaultInstance);

	                    // The rendered text goes through CardFilters.formSearchableString before
	                    // it is cached, so searches run against that form and not the raw builder
	                    // output.
	                    cache = CardFilters.formSearchableString(cardtextBuilder);

	                    CardFilters.cachedCardText.Add(carddata.guid, cache);
	                }

	                return cache;
	            }
	        }

	        public string CardText {
	            get {
	                if (cardText == null) {
	                    // This per-instance field sits on top of the shared guid cache, so
	                    // repeated reads within one evaluation skip even the lock.
	                    cardText = buildCardText(Data);
	                }

	                return cardText;
	            }
	        }

	        public string TooltipCardText {
	            get {
	                if (tooltipCardText == null) {
	                    // Each ability with a valid tooltip GUID assigns the field, so the result
	                    // holds the text of the last such ability; when its card data is missing
	                    // the field becomes empty.
	                    tooltipCardText = "";
	                    foreach (SCardAbility ability in Data.Abilities) {
	                        if (ability.Data.CardTooltipGuid.IsValid) {
	                            CardData tooltipData = CardDatabase.Instance.GetCardData(ability.Data.CardTooltipGuid);
	                            tooltipCardText = tooltipData != null ? buildCardText(tooltipData) : "";
	                        }
	                    }
	                }

	                return tooltipCardText;
	            }
	        }

	        public string Artist {
	            get {
	                if (artist == null) {
	                    artist = "";
	                    // The art entry is looked up from the card's art field and name together;
	                    // a missing entry or a missing localization leaves the artist empty.
	                    ArtData art = ArtDatabase.Instance.GetArtDataFromFraming(Data.art, Data.name);
	                    string str;
	                    if (art != null && Localization.TryGet(art.artist, out str)) {
	                        artist = str;
	                    }
	                }

	                return artist;
	            }
	        }

	        /// <summary>
	        /// The editor count is cast to int so the num leaf can be compared like any other
	        /// number.
	        /// </summary>
	        public int Count { get { return (int)editorCardInfo.Count; } }

	        /// <summary>
	        /// Giving 1 or 0 lets new work directly as a match value: new alone matches new cards
	        /// and !new the rest.
	        /// </summary>
	        public int New { get { return editorCardInfo.isNew ? 1 : 0; } }


	        // ***************************************
	        // MEMBERS
	        // ***************************************
	        public EditorCardInfo editorCardInfo;

	        private string name;
	        private HashSet<string> tags;
	        private string cardText;
	        private string tooltipCardText;
	        private string artist;
	    }
	    //CardInfo.



	    // ***************************************
	    // INTERNAL CLASSES
	    // ***************************************

	    /// <summary>
	    /// Base class of all search nodes. Eval returns a value greater than zero when the card matches
	    /// and int.MinValue for an invalid value. Precedence drives the operator stack of the parser.
	    /// </summary>    
	    public abstract class SearchNode {
	        public abstract int Eval(CardInfo cardinfo);
	        public abstract int Precedence { get; }
	    }

	    /// <summary>
	    /// Node used by parser to mark parenthesis.
	    /// </summary>    
	    public class SearchNodeOpenParens : SearchNode {
	        /// <summary>
	        /// Precedence 0 sits below every operator, so pushOperator never pops this marker on an
	        /// ordinary push.
	        /// </summary>
	        public override int Precedence { get { return 0; } }

	        public override int Eval(CardInfo cardinfo) {
	            // The parser always removes paren markers before a tree is returned, so this Eval
	            // is not reached.
	            XDebug.Verify(false);	// Should never get evaled
	            return int.MinValue;
	        }
	    }

	    /// <summary>
	    /// Leaf operand, an integer.
	    /// </summary>
	    public class SearchNodeInt : SearchNode {
	        public SearchNodeInt(int val) { Val = val; }

	        public override int Precedence { get { return 100; } }

	        /// <summary>
	        /// The value is returned as stored: a bare number leaf matches when positive, and the
	        /// int.MinValue placeholder from closeParens never matches.
	        /// </summary>
	        public override int Eval(CardInfo cardinfo) { return Val; }

	        public int Val;
	    }

	    /// <summary>
	    /// Leaf operand, a *.
	    /// </summary>
	    public class SearchNodeStar : SearchNode {
	        public SearchNodeStar() { }

	        public override int Precedence {
	            get { return 100; }
	        }

	        /// <summary>
	        /// Always 1, so a lone * matches every card; SearchNodeSlash checks for this type to
	        /// skip the attack or health test on that side.
	        /// </summary>
	        public override int Eval(CardInfo cardinfo) { return 1; }
	    }

	    /// <summary>
	    /// Leaf operand, Energy
	    /// </summary>
	    public class SearchNodeEnergy : SearchNode {
	        public SearchNodeEnergy() { }

	        public override int Precedence {
	            get { return 100; }
	        }

	        /// <summary>
	        /// Energy is read for every card type, unlike strength and health.
	        /// </summary>
	        public override int Eval(CardInfo cardinfo) { return cardinfo.Data.Energy; }
	    }

	    /// <summary>
	    /// Leaf operand, Strength.
	    /// </summary>
	    public class SearchNodeStrength : SearchNode {
	        public SearchNodeStrength() { }

	        public override int Precedence {
	            get { return 100; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            // Non-creatures give int.MinValue, which comparisons pass on as invalid, so str >
	            // 2 never matches a non-creature while !(str > 2) does.
	            return cardinfo.Data.type != CardType.Creature ? int.MinValue : cardinfo.Data.attack;
	        }
	    }

	    /// <summary>
	    /// Leaf operand, Health.
	    /// </summary>
	    public class SearchNodeHealth : SearchNode {
	        public SearchNodeHealth() { }

	        public override int Precedence {
	            get { return 100; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            return cardinfo.Data.type != CardType.Creature ? int.MinValue : cardinfo.Data.health;
	        }
	    }

	    /// <summary>
	    /// Leaf operand, an instance of mana type.
	    /// </summary>
	    public class SearchNodeGem : SearchNode {
	        public SearchNodeGem(ManaType color) { Color = color;  }

	        public override int Precedence {
	            get { return 100; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            // Single colours index the cost array directly; a null array or one too short for
	            // the colour gives int.MinValue.
	            if (Color < ManaType.Count) {
	                return cardinfo.Data.cost == null || (int)Color >= cardinfo.Data.cost.Length ? int.MinValue : cardinfo.Data.cost[(int)Color];
	            } else {
	                int total = 0;
	                if (cardinfo.Data.cost != null) {
	                    // Colours at or above ManaType.Count sum the cost entries below
	                    // ManaType.Clear, so gem is the card's total of those entries; a null cost
	                    // sums to 0.
	                    for (int ii = 0; ii < cardinfo.Data.cost.Length && ii < (int)ManaType.Clear; ii++) {
	                        total += cardinfo.Data.cost[ii];
	                    }
	                }

	                return total;
	            }
	        }

	        public ManaType Color;
	    }

	    public class SearchNodeCount : SearchNode {
	        public SearchNodeCount() {
	        }

	        public override int Precedence { get { return 100; } }

	        /// <summary>
	        /// Returns the editor count for this card, so num &gt; 1 compares against it.
	        /// </summary>
	        public override int Eval(CardInfo cardinfo) { return cardinfo.Count; }
	    }

	    public class SearchNodeNew : SearchNode {
	        public SearchNodeNew() {
	        }

	        public override int Precedence { get { return 100; } }

	        public override int Eval(CardInfo cardinfo) { return cardinfo.New; }
	    }

	    /// <summary>
	    /// Leaf operand, a string.
	    /// </summary>
	    public class SearchNodeStr : SearchNode {
	        public SearchNodeStr(string str) { Str = str; }

	        public override int Precedence { get { return 100; } }

	        public override int Eval(CardInfo cardinfo) {
	            // Fields are searched in the order name, tags, card text, tooltip text, artist,
	            // and the first hit wins; because CardInfo builds each field lazily, the later and
	            // costlier ones are only computed when the earlier ones miss.
	            int ii = XString.FindSubstringI(cardinfo.Name, Str);
	            if (ii >= 0) {
	                // A hit returns its index plus one so a match at index 0 still counts as
	                // positive.
	                return ii + 1;
	            }

	            foreach (string tag in cardinfo.Tags) {
	                ii = XString.FindSubstringI(tag, Str);
	                if (ii >= 0) {
	                    return ii + 1;
	                }
	            }

	            ii = XString.FindSubstringI(cardinfo.CardText, Str);
	            if (ii >= 0) {
	                return ii + 1;
	            }

	            ii = XString.FindSubstringI(cardinfo.TooltipCardText, Str);
	            if (ii >= 0) {
	                return ii + 1;
	            }

	            ii = XString.FindSubstringI(cardinfo.Artist, Str);
	            if (ii >= 0) {
	                return ii + 1;
	            }

	            // 0 means no field contained the text.
	            return 0;
	        }

	        public string Str;
	    }

	    public abstract class SearchNodeUnaryOp : SearchNode {
	        /// <summary>
	        /// Child stays null until the parser pops the operand; DefaultValue is used when no
	        /// operand is left.
	        /// </summary>
	        public SearchNodeUnaryOp() { Child = null; }
	        public abstract int DefaultValue { get; }

	        public SearchNode Child;
	    }

	    public class SearchNodeNot : SearchNodeUnaryOp {
	        public override int Precedence {
	            get { return 95; }
	        }

	        public override int DefaultValue {
	            get { return 0; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            if (!XDebug.Verify(Child != null)) {
	                return int.MinValue;
	            }

	            // Any non-positive child, including int.MinValue, makes Not succeed. Not has
	            // precedence 95, above every binary operator, so !str > 3 parses as (Not str) > 3;
	            // write !(str > 3) to negate the comparison.
	            return Child.Eval(cardinfo) > 0 ? 0 : 1;
	        }
	    }

	    public abstract class SearchNodeBinaryOp : SearchNode {
	        public SearchNodeBinaryOp() { Children = new List<SearchNode>(); }

	        /// <summary>
	        /// With fewer than two operands the lone one becomes the left side and the right side
	        /// takes its default. Example: &gt; 3 alone yields lhs 3 and rhs int.MaxValue, and
	        /// every comparison returns 1 when rhs is int.MaxValue, so it matches all cards.
	        /// </summary>
	        public virtual void AddOperands(List<SearchNode> operandStack) {
	            SearchNode rhs;
	            SearchNode lhs;
	            if (operandStack.Count < 2) {
	                lhs = popEx(operandStack, DefaultLeftValue);
	                rhs = popEx(operandStack, DefaultRightValue);
	            } else {
	                rhs = popEx(operandStack, DefaultRightValue);
	                lhs = popEx(operandStack, DefaultLeftValue);
	            }

	            // Children[0] is always the left side and Children[1] the right, which is the
	            // order the comparison Eval methods read.
	            Children.Add(lhs);
	            Children.Add(rhs);
	        }

	        public abstract int DefaultLeftValue { get; }
	        public abstract int DefaultRightValue { get; }
	        public List<SearchNode> Children;
	    }

	    /// <summary>
	    /// Precedence 30 puts And above Or (20) and below the comparisons and slash, so a b | c is
	    /// (a And b) Or c and 3/4 red is And(Slash(3, 4), red).
	    /// </summary>
	    public class SearchNodeAnd : SearchNodeBinaryOp {
	        public override int Precedence { get { return 30; } }

	        public SearchNodeAnd() { }

	        public override int DefaultLeftValue {
	            get { return 1; }
	        }

	        public override int DefaultRightValue {
	            get { return 1; }
	        }

	        /// <summary>
	        /// Takes every node in the list as a child without removing them from it, unlike
	        /// AddOperands.
	        /// </summary>
	        public SearchNodeAnd(List<SearchNode> operandStack) {
	            foreach (SearchNode op in operandStack) {
	                Children.Add(op);
	            }
	        }

	        public override void AddOperands(List<SearchNode> operandStack) {
	            // The right side is always popped first, with no swap for a lone operand, and both
	            // defaults are 1 so a missing side never blocks a match.
	            SearchNode rhs = popEx(operandStack, DefaultRightValue);
	            SearchNode lhs = popEx(operandStack, DefaultLeftValue);

	            // Audit the left hand side for "And" nodes to flatten them out.
	            SearchNodeAnd lhsAnd = lhs as SearchNodeAnd;
	            // And children are spliced in instead of nested. Example: a b c first builds
	            // And{a, b}; the second And then pops c and that node and ends as And{a, b, c}.
	            if (lhsAnd != null) {
	                foreach (SearchNode op in lhsAnd.Children) {
	                    Children.Add(op);
	                }
	            } else {
	                Children.Add(lhs);
	            }

	            // Audit the right hand side for "And" nodes to flatten them out.
	            SearchNodeAnd rhsAnd = rhs as SearchNodeAnd;
	            if (rhsAnd != null) {
	                foreach (SearchNode op in rhsAnd.Children) {
	                    Children.Add(op);
	                }
	            } else {
	                Children.Add(rhs);
	            }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            foreach (SearchNode op in Children) {
	                int ii = op.Eval(cardinfo);
	                // Stops at the first non-positive child and returns its value, so 0 and
	                // int.MinValue both pass up unchanged.
	                if (ii <= 0) {
	                    return ii;
	                }
	            }

	            return 1;
	        }
	    }

	    public class SearchNodeOr : SearchNodeBinaryOp {
	        public override int Precedence { get { return 20; } }

	        public SearchNodeOr() { }

	        public override int DefaultLeftValue {
	            get { return 1; }
	        }

	        public override int DefaultRightValue {
	            get { return 1; }
	        }

	        public override void AddOperands(List<SearchNode> operandStack) {
	            // The defaults of 1 are written out here and match DefaultLeftValue and
	            // DefaultRightValue.
	            SearchNode rhs = popEx(operandStack, 1);
	            SearchNode lhs = popEx(operandStack, 1);

	            // Audit the left hand side for "Or" nodes to flatten them out.
	            SearchNodeOr lhsOr = lhs as SearchNodeOr;
	            // Nested Or nodes are flattened the same way as And, so a | b | c becomes one Or
	            // with three children.
	            if (lhsOr != null) {
	                foreach (SearchNode op in lhsOr.Children) {
	                    Children.Add(op);
	                }
	            } else {
	                Children.Add(lhs);
	            }

	            // Audit the right hand side for "Or" nodes to flatten them out.
	            SearchNodeOr rhsOr = rhs as SearchNodeOr;
	            if (rhsOr != null) {
	                foreach (SearchNode op in rhsOr.Children) {
	                    Children.Add(op);
	                }
	            } else {
	                Children.Add(rhs);
	            }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            foreach (SearchNode op in Children) {
	                int ii = op.Eval(cardinfo);
	                // Returns the first positive value unchanged, for a text leaf its position
	                // plus one, and 0 when nothing matched.
	                if (ii > 0) {
	                    return ii;
	                }
	            }

	            return 0;
	        }
	    }

	    public class SearchNodeEqualTo : SearchNodeBinaryOp {
	        /// <summary>
	        /// Precedence 50 binds tighter than the other comparisons at 40. A missing left side
	        /// defaults to int.MinValue, which makes the result invalid, and a missing right side
	        /// defaults to int.MaxValue, which matches everything.
	        /// </summary>
	        public override int Precedence { get { return 50; } }

	        public SearchNodeEqualTo() { }

	        public override int DefaultLeftValue {
	            get { return int.MinValue; }
	        }

	        public override int DefaultRightValue {
	            get { return int.MaxValue; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            // A node not given exactly two children reports int.MinValue.
	            if (Children.Count != 2) {
	                return int.MinValue;
	            }

	            int lhs = Children[0].Eval(cardinfo);
	            int rhs = Children[1].Eval(cardinfo);
	            // An invalid side makes the whole comparison invalid, so an enclosing And fails
	            // and an enclosing Not succeeds.
	            if (lhs == int.MinValue || rhs == int.MinValue) {
	                return int.MinValue;
	            } else if (rhs == int.MaxValue) {
	                return 1;
	            } else {
	                return lhs == rhs ? 1 : 0;
	            }
	        }
	    }

	    public class SearchNodeNotEqualTo : SearchNodeBinaryOp {
	        /// <summary>
	        /// Same structure as SearchNodeEqualTo; only the final test is inverted. Both != and
	        /// &lt;&gt; produce this node.
	        /// </summary>
	        public override int Precedence { get { return 50; } }

	        public SearchNodeNotEqualTo() { }

	        public override int DefaultLeftValue {
	            get { return int.MinValue; }
	        }

	        public override int DefaultRightValue {
	            get { return int.MaxValue; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            if (Children.Count != 2) {
	                return int.MinValue;
	            }

	            int lhs = Children[0].Eval(cardinfo);
	            int rhs = Children[1].Eval(cardinfo);
	            if (lhs == int.MinValue || rhs == int.MinValue) {
	                return int.MinValue;
	            } else if (rhs == int.MaxValue) {
	                return 1;
	            } else {
	                return lhs != rhs ? 1 : 0;
	            }
	        }
	    }

	    public class SearchNodeGreaterThan : SearchNodeBinaryOp {
	        public override int Precedence { get { return 40; } }

	        public SearchNodeGreaterThan() { }

	        public override int DefaultLeftValue {
	            get { return int.MinValue; }
	        }

	        public override int DefaultRightValue {
	            get { return int.MaxValue; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            if (Children.Count != 2) {
	                return int.MinValue;
	            }

	            int lhs = Children[0].Eval(cardinfo);
	            int rhs = Children[1].Eval(cardinfo);
	            if (lhs == int.MinValue || rhs == int.MinValue) {
	                return int.MinValue;
	            } else if (rhs == int.MaxValue) {
	                return 1;
	            } else {
	                // Example: str > 3 on a creature with attack 5 gives lhs 5 and rhs 3, so 1; on
	                // a non-creature lhs is int.MinValue and the result is int.MinValue.
	                return lhs > rhs ? 1 : 0;
	            }
	        }
	    }

	    public class SearchNodeGreaterThanOrEqualTo : SearchNodeBinaryOp {
	        /// <summary>
	        /// Same structure as SearchNodeGreaterThan, with &gt;= as the final test.
	        /// </summary>
	        public override int Precedence { get { return 40; } }

	        public SearchNodeGreaterThanOrEqualTo() { }

	        public override int DefaultLeftValue {
	            get { return int.MinValue; }
	        }

	        public override int DefaultRightValue {
	            get { return int.MaxValue; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            if (Children.Count != 2) {
	                return int.MinValue;
	            }

	            int lhs = Children[0].Eval(cardinfo);
	            int rhs = Children[1].Eval(cardinfo);
	            if (lhs == int.MinValue || rhs == int.MinValue) {
	                return int.MinValue;
	            } else if (rhs == int.MaxValue) {
	                return 1;
	            } else {
	                return lhs >= rhs ? 1 : 0;
	            }
	        }
	    }

	    public class SearchNodeLessThan : SearchNodeBinaryOp {
	        /// <summary>
	        /// Same structure as SearchNodeGreaterThan, with &lt; as the final test.
	        /// </summary>
	        public override int Precedence { get { return 40; } }

	        public SearchNodeLessThan() { }

	        public override int DefaultLeftValue {
	            get { return int.MinValue; }
	        }

	        public override int DefaultRightValue {
	            get { return int.MaxValue; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            if (Children.Count != 2) {
	                return int.MinValue;
	            }

	            int lhs = Children[0].Eval(cardinfo);
	            int rhs = Children[1].Eval(cardinfo);
	            if (lhs == int.MinValue || rhs == int.MinValue) {
	                return int.MinValue;
	            } else if (rhs == int.MaxValue) {
	                return 1;
	            } else {
	                return lhs < rhs ? 1 : 0;
	            }
	        }
	    }

	    public class SearchNodeLessThanOrEqualTo : SearchNodeBinaryOp {
	        /// <summary>
	        /// Same structure as SearchNodeGreaterThan, with &lt;= as the final test.
	        /// </summary>
	        public override int Precedence { get { return 40; } }

	        public SearchNodeLessThanOrEqualTo() { }

	        public override int DefaultLeftValue {
	            get { return int.MinValue; }
	        }

	        public override int DefaultRightValue {
	            get { return int.MaxValue; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            if (Children.Count != 2) {
	                return int.MinValue;
	            }

	            int lhs = Children[0].Eval(cardinfo);
	            int rhs = Children[1].Eval(cardinfo);
	            if (lhs == int.MinValue || rhs == int.MinValue) {
	                return int.MinValue;
	            } else if (rhs == int.MaxValue) {
	                return 1;
	            } else {
	                return lhs <= rhs ? 1 : 0;
	            }
	        }
	    }

	    public class SearchNodeSlash : SearchNodeBinaryOp {
	        /// <summary>
	        /// Precedence 35 sits between the comparisons and And, so 3/4 red becomes And(Slash(3,
	        /// 4), red). Both defaults are int.MaxValue, which means no check on that side.
	        /// </summary>
	        public override int Precedence { get { return 35; } }

	        public SearchNodeSlash() {    }

	        public override int DefaultLeftValue {
	            get { return int.MaxValue; }
	        }

	        public override int DefaultRightValue {
	            get { return int.MaxValue; }
	        }

	        public override int Eval(CardInfo cardinfo) {
	            if (Children.Count != 2) {
	                return int.MinValue;
	            }

	            if (!(Children[0] is SearchNodeStar)) {
	                int lhs = Children[0].Eval(cardinfo);
	                // The left side is compared with the card's attack and the right with its
	                // health, without checking the card type; an invalid side gives 0 rather than
	                // int.MinValue.
	                if (lhs == int.MinValue || (lhs != int.MaxValue && cardinfo.Data.attack != lhs)) {
	                    return 0;
	                }
	            }

	            if (!(Children[1] is SearchNodeStar)) {
	                int rhs = Children[1].Eval(cardinfo);
	                if (rhs == int.MinValue || (rhs != int.MaxValue && cardinfo.Data.health != rhs)) {
	                    return 0;
	                }
	            }

	            return 1;
	        }
	    }

	    // ***************************************
	    // PARSER TOKENS
	    // ***************************************
	    private enum TokenType {
	        /// <summary>
	        /// Given only at end of input or for a null string; Parse stops on it.
	        /// </summary>
	        None,
	        Integer,            // An integer.
	        Word,               // A word, alphanumeric-only string delimited by whitespace.
	        QuotedString,       // A quoted string.
	        Symbol,             // An operator or name.
	    }

	    /// TOKEN CONSTANTS

	    private static string AndFull = "and";
	    private static string OrFull = "or";

	    /// <summary>
	    /// Each Full word and its Alias are compared ignoring case in parseToken and both become
	    /// the Alias string, which must equal a case label in Parse's switch.
	    /// </summary>
	    private static string EnergyFull = "Energy";
	    private static string EnergyAlias = "nrg";

	    private static string StrengthFull = "Strength";
	    private static string StrengthAlias = "str";

	    private static string HealthFull = "Health";
	    private static string HealthAlias = "hp";

	    private static string BlueFull = "Blue";
	    private static string BlueAlias = "blu";

	    private static string RedFull = "Red";
	    private static string RedAlias = "red";

	    private static string YellowFull = "Yellow";
	    private static string YellowAlias = "ylw";

	    private static string GreenFull = "Green";
	    private static string GreenAlias = "grn";

	    private static string OrangeFull = "Orange";
	    private static string OrangeAlias = "ora";

	    private static string PurpleFull = "Purple";
	    private static string PurpleAlias = "pur";

	    private static string GemFull = "Gems";
	    private static string GemAlias = "gem";

	    private static string ManaFull = "Mana";
	    private static string ManaAlias = "mana";

	    private static string CountFull = "Count";
	    private static string CountAlias = "num";

	    private static string NewFull = "New";
	    private static string NewAlias = "new";

	    /// <summary>
	    /// parseToken returns these symbol strings, and they must match Parse's case labels exactly
	    /// because the switch compares strings.
	    /// </summary>
	    private static string OpenParen = "(";
	    private static string CloseParen = ")";
	    private static string Not = "!";
	    private static string EqualTo = "=";
	    private static string NotEqual = "!=";
	    private static string GreaterThan = ">";
	    private static string GreaterThanOrEqualTo = ">=";
	    private static string LessThan = "<";
	    private static string LessThanOrEqualTo = "<=";
	    private static string And = "&";
	    private static string Or = "|";
	    private static string Plus = "+";
	    private static string Minus = "-";
	    private static string Slash = "/";
	    private static string Star = "*";
	}
}
