using System;
using System.Text;
using System.Globalization;

namespace BrisaTec.Util
{
    public static class JsonUtil
    {
        /// <summary>
        /// Create a string that displays the current line and position from a json document.
        /// </summary>
        /// <param name="context">the current context from the json document.</param>
        /// <returns>a string with debug information.</returns>
        public static string GetErrorLine(Json.ReadContext context)
        {
            // Scans forward from the read position to the next newline (or the end of text)
            // so the message shows the whole line, split at the read position by ">>>".
            int lineEnd = context.pos;
            while (lineEnd < context.jsonStr.Length && context.jsonStr[lineEnd] != '\n')
                lineEnd++;

            // Assumes lineStart <= pos <= jsonStr.Length; Substring throws if the context was left
            // inconsistent.
            return string.Format("[LINE {0}: ({1}>>>{2})]", context.line, 
                context.jsonStr.Substring(context.lineStart, context.pos - context.lineStart),
                context.jsonStr.Substring(context.pos, lineEnd - context.pos));
        }

        /// <summary>
        /// Skip any white space in a json doc (does not update json context line infro)
        /// </summary>
        /// <param name="str">json document.</param>
        /// <param name="pos">the position in the document, which is updated as whitespace is read.</param>
        public static void SkipWhitespace(string str, ref int pos)
        {
            // Unlike the context overload, this does not advance line or lineStart, so later error
            // messages keep the line where skipping began.
            while (pos < str.Length && Char.IsWhiteSpace(str[pos]))
                pos++;
        }

        /// <summary>
        /// Skip any white space in a json doc using a json context.
        /// </summary>
        /// <param name="context">the current context.</param>
        public static void SkipWhitespace(Json.ReadContext context)
        {
            while (context.pos < context.jsonStr.Length && Char.IsWhiteSpace(context.jsonStr[context.pos]))
            {
                // Each newline bumps the line count and moves lineStart just past it, so
                // GetErrorLine can find the current line start without rescanning.
                if (context.jsonStr[context.pos] == '\n')
                {
                    context.line++;
                    context.lineStart = context.pos + 1;
                }
                context.pos++;
            }
        }
        
        /// <summary>
        /// Check if a character is a hex digit.
        /// </summary>
        /// <param name="ch">the characters to check.</param>
        /// <returns>true iff the character is a hex digit.</returns>
        private static bool isHexDigit(char ch)
        {
            return (ch >= '0' && ch <= '9') ||
                   (ch >= 'a' && ch <= 'f') ||
                   (ch >= 'A' && ch <= 'F');            
        }

        /// <summary>
        /// Get the value of a hex digit.
        /// </summary>
        /// <param name="ch">the character to evaluate.</param>
        /// <returns>the value of the hex digit, or 0 if not a hex digit.</returns>
        private static uint getHexValue(char ch)
        {
            // Callers check isHexDigit first, so the warning-and-zero path below is only reached
            // on misuse.
            if (ch >= '0' && ch <= '9')
                return ch - (uint)'0';
            else if (ch >= 'A' && ch <= 'F')
                return (ch - (uint)'A') + 10;
            else if (ch >= 'a' && ch <= 'f')
                return (ch - (uint)'a') + 10;
            
            XDebug.LogWarning("Not a hex character");
            return 0;
        }

        /// <summary>
        /// Helper function to match and skip over some punctuation chars.
        /// </summary>
        /// <param name="ch">punctuation chracter.</param>
        /// <returns>true iff character matches and read the punctuation char.</returns>
        public static bool ExpectChar(Json.ReadContext context, char ch)
        {
            // GetChar skips whitespace first, so the expected character may be preceded by spaces
            // or newlines.
            if (!GetChar(context, ch))
            {
                context.error = string.Format("Expected '{0}' {1}.", ch, GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Determine if a character matches the next character to read.
        /// </summary>
        /// <param name="context">current context.</param>
        /// <param name="ch">the character to match.</param>
        /// <returns>true iff the character matches the next character.</returns>
        public static bool PeekChar(Json.ReadContext context, char ch)
        {
            SkipWhitespace(context);
            // The next character is lower-cased before comparing, so ch must be passed in lower
            // case or it never matches a letter.
            if ((context.pos < context.jsonStr.Length) &&
                (Char.ToLowerInvariant(context.jsonStr[context.pos]) == ch))
                return true;
            return false;
        }

        /// <summary>
        /// This matches a token against the next non-whitespace characters without consuming it.
        /// </summary>
        /// <param name="context">current context.</param>
        /// <param name="token">the token tp match</param>
        /// <returns>true iff the token matches the next token in the stream.</returns>
        public static bool PeekToken(Json.ReadContext context, string token)
        {
            SkipWhitespace(context);
            // Guard so the compare below never reads past the end; a token longer than the rest of
            // the text is simply "no match".
            if (context.pos + token.Length > context.jsonStr.Length)
                return false;
            // Case-insensitive compare; unlike GetToken, this does not check that the match ends
            // at a word boundary, so "null" also matches "nullable".
            return String.Compare(context.jsonStr, context.pos, token, 0, token.Length, true) == 0;
        }

        /// <summary>
        /// Match and consume a character if it matchtes the next character to read.
        /// </summary>
        /// <param name="context">current context.</param>
        /// <param name="ch">the character to match.</param>
        /// <returns>true iff the character matches the next character.</returns>
        public static bool GetChar(Json.ReadContext context, char ch)
        {
            // Same lower-casing rule as PeekChar: ch must be lower case to match letters, and the
            // match is consumed only on success.
            SkipWhitespace(context);
            if ((context.pos < context.jsonStr.Length) &&
                (Char.ToLowerInvariant(context.jsonStr[context.pos]) == ch))
            {
                context.pos++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Match and consume a character if it matchtes the next character to read.
        /// </summary>
        /// <param name="str">the string to read.</param>
        /// <param name="pos">the position in the string, which is advanced on a match.</param>
        /// <param name="ch">the character to match.</param>
        /// <returns>true iff the character matches the next character.</returns>
        public static bool GetChar(string str, ref int pos, char ch)
        {
            // Raw-string variant: no whitespace skipping and an exact, case-sensitive match.
            if (pos >= str.Length || str[pos] != ch)
                return false;
            pos++;
            return true;
        }

        /// <summary>
        /// Match and consume a digit (0-9) if it is the next character to read.
        /// </summary>
        /// <param name="str">the string to read.</param>
        /// <param name="pos">the position in the string, which is advanced on a match.</param>
        /// <returns>true iff the next character is a digit.</returns>
        public static bool GetDigit(string str, ref int pos)
        {
            // Only ASCII '0'..'9' count; Unicode digits are rejected, unlike Char.IsDigit.
            if (pos >= str.Length || str[pos] < '0' || str[pos] > '9')
                return false;
            pos++;
            return true;
        }

        /// <summary>
        /// Match and consume a digit (1-9) if it is the next character to read.
        /// </summary>
        /// <param name="str">the string to read.</param>
        /// <param name="pos">the position in the string, which is advanced on a match.</param>
        /// <returns>true iff the next character is a digit from 1 to 9.</returns>
        public static bool GetDigit19(string str, ref int pos)
        {
            // Used where a number may not start with a leading zero, so '0' is rejected here.
            if ((pos >= str.Length) ||
                (str[pos] < '1' || str[pos] > '9'))
                return false;
            pos++;
            return true;
        }

        /// <summary>
        /// Match and consume a hex digit if it is the next character to read.
        /// </summary>
        /// <param name="str">the string to read.</param>
        /// <param name="pos">the position in the string, which is advanced on a match.</param>
        /// <returns>true iff the next character is a hex digit.</returns>
        public static bool GetHexDigit(string str, ref int pos)
        {
            if (pos >= str.Length ||
                ((str[pos] < '0' || str[pos] > '9') &&
                (str[pos] < 'A' || str[pos] > 'F') &&
                (str[pos] < 'a' || str[pos] > 'f')))
                return false;
            pos++;
            return true;
        }
        
        /// <summary>
        /// This matches a string border next non-whitespace character.
        /// </summary>
        /// <param name="context">the current json context.</param>
        /// <returns>a string value iff the borders match.</returns>
        public static string GetString(Json.ReadContext context)
        {
            // Stays null while the string has no escapes, so the common case returns a single
            // Substring without copying into a builder.
            StringBuilder strBuilder = null;

            SkipWhitespace(context);
            if (context.pos >= context.jsonStr.Length)
                return null;
            
            char borderChar = context.jsonStr[context.pos];
            // Accepts single-quoted strings as well as standard double-quoted ones; the opening
            // quote also decides which quote ends the string.
            if (borderChar != '\'' && borderChar != '"')
                return null;
            
            // start points at the first character after the opening quote.
            int start = ++context.pos;
            while (context.pos < context.jsonStr.Length)
            {
                if (context.jsonStr[context.pos] == borderChar)
                {
                    context.pos++;
                    // pos has already moved past the closing quote, hence the "- 1" to exclude it
                    // from the substring.
                    return strBuilder == null ? context.jsonStr.Substring(start, context.pos - 1 - start) : strBuilder.ToString();
                }
                else if (context.jsonStr[context.pos] == '\\')
                {
                    // If this the first encountered escape character, create the string builder and
                    // insert any text already processed.
                    if (strBuilder == null)
                        strBuilder = new StringBuilder(context.jsonStr.Substring(start, context.pos - start));
                    
                    // Step over the backslash to the escape letter; a backslash as the last
                    // character is an error.
                    context.pos++;
                    if (context.pos >= context.jsonStr.Length)
                    {
                        context.error = string.Format("Unexpected string termination  {0}.", GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return null;
                    }
                    // Check for escaped characters \\ \" \' \/
                    else if (context.jsonStr[context.pos] == '\\' ||
                              context.jsonStr[context.pos] == '\"' ||
                              context.jsonStr[context.pos] == '\'' ||
                              context.jsonStr[context.pos] == '/')
                    {
                        strBuilder.Append(context.jsonStr[context.pos]);
                    }                    
                    else if (context.jsonStr[context.pos] == 'b')
                    {
                        strBuilder.Append('\b');
                    }
                    else if (context.jsonStr[context.pos] == 'f')
                    {
                        strBuilder.Append('\f');
                    }
                    else if (context.jsonStr[context.pos] == 'n')
                    {
                        strBuilder.Append('\n');
                    }
                    else if (context.jsonStr[context.pos] == 'r')
                    {
                        strBuilder.Append('\r');
                    }
                    else if (context.jsonStr[context.pos] == 't')
                    {
                        strBuilder.Append('\t');
                    }
                    else if (context.jsonStr[context.pos] == 'u')
                    {
                        // After 'u' exactly four hex digits must follow; fewer, or a non-hex
                        // digit, fails the whole string.
                        context.pos++;
                        if (context.pos + 4 > context.jsonStr.Length ||
                            !isHexDigit(context.jsonStr[context.pos + 0]) ||
                            !isHexDigit(context.jsonStr[context.pos + 1]) ||
                            !isHexDigit(context.jsonStr[context.pos + 2]) ||
                            !isHexDigit(context.jsonStr[context.pos + 3]))
                        {
                            context.error = string.Format("Unrecognized escape character in string  {0}.", GetErrorLine(context));
                            XDebug.LogWarning(context.error);
                            return null;
                        }
                        var ch = (getHexValue(context.jsonStr[context.pos + 0]) << 12) +
                                 (getHexValue(context.jsonStr[context.pos + 1]) << 8) +
                                 (getHexValue(context.jsonStr[context.pos + 2]) << 4) +
                                 (getHexValue(context.jsonStr[context.pos + 3]));
                        // Only 3 here because the shared pos++ at the loop end steps past the
                        // fourth digit.
                        context.pos += 3;
                        strBuilder.Append((char)ch);
                    }
                    else
                    {
                        context.error = string.Format("Unrecognized escape character in string  {0}.", GetErrorLine(context));
                        XDebug.LogWarning(context.error);
                        return null;
                    }
                }
                else if (strBuilder != null)
                {
                    strBuilder.Append(context.jsonStr[context.pos]);
                }
                context.pos++;
            }

            // Reached when the text ends before the closing quote; pos is then at the end of the
            // text.
            context.error = string.Format("Unterminated string  {0}.", GetErrorLine(context));
            XDebug.LogWarning(context.error);
            return null;
        }

        /// <summary>
        /// Match and consume a token in a json doc.
        /// </summary>
        /// <param name="context">the current readContext</param>
        /// <param name="token">the token to match.</param>
        /// <returns>true iff the tokens match.</returns>
        public static bool GetToken(Json.ReadContext context, string token)
        {
            SkipWhitespace(context);
            // Not enough characters left to hold the token, so it cannot match.
            if (context.jsonStr.Length < context.pos + token.Length)
                return false;
            int j = 0;
            int i = context.pos;
            for (; j < token.Length; j++, i++)
            {
                // Input is lower-cased before comparing, so token must be given in lower case and
                // matching is case-insensitive.
                if (Char.ToLowerInvariant(context.jsonStr[i]) != token[j])
                    return false;
            }
            // ensure not a substring.
            if (context.jsonStr.Length > context.pos + token.Length && 
                Char.IsLetterOrDigit(context.jsonStr[context.pos + token.Length]))
                return false;
            context.pos += token.Length;
            return true;
        }

        /// <summary>
        /// Get the next alphanumeric token in a doc (also includes the . and - chars, but not the ' or " chars).
        /// </summary>
        /// <param name="context">the current readDontext.</param>
        /// <returns>the token matched, or null if no token matched.</returns>
        public static string GetToken(Json.ReadContext context)
        {
            SkipWhitespace(context);
            // Also takes '-' and '.', so number text such as "-1.5e3" comes back as one token for
            // the number parsers.
            int token = context.pos;
            while (context.pos < context.jsonStr.Length)
            {
                if (Char.IsLetterOrDigit(context.jsonStr[context.pos]) || 
                    context.jsonStr[context.pos] == '-' || 
                    context.jsonStr[context.pos] == '.')
                    context.pos++;
                else 
                    break;
            }
            // An empty run (for example at a quote or punctuation) returns null rather than "".
            if (context.pos == token)
                return null;
            return context.jsonStr.Substring(token, context.pos - token);
        }

        /// <summary>
        /// Get the next alphanumeric token in a doc (does not include the . - ' or " chars).
        /// </summary>
        /// <param name="str">the string to read.</param>
        /// <param name="pos">the position in the string, which is advanced past the token.</param>
        /// <returns>the token matched, or null if no token matched.</returns>
        public static string GetToken(string str, ref int pos)
        {
            SkipWhitespace(str, ref pos);
            int token = pos;
            while (pos < str.Length)
            {
                if (Char.IsLetterOrDigit(str[pos]))
                    pos++;
                else 
                    break;
            }
            if (pos == token)
                return null;
            return str.Substring(token, pos - token);
        }

        /// <summary>
        /// Get the next token which is either a string or alphanumeric token.
        /// </summary>
        /// <param name="context">the current readDontext.</param>
        /// <returns>the token matched, or null if no token matched.</returns>
        public static string GetTokenOrInsideString(Json.ReadContext context)
        {
            string str = GetString(context);
            if (str != null)
                return str;
            return GetToken(context);
        }

        /// <summary>
        /// Read, but just a token.
        /// </summary>
        /// <param name="context">the current context.</param>
        /// <param name="token">token to verify its there.</param>
        /// <returns>true iff token was matched.</returns>
        public static bool RequireToken(Json.ReadContext context, string token)
        {
            // Unlike GetToken, this consumes characters one by one and does not rewind on a
            // mismatch, so a partial match leaves pos mid-token.
            SkipWhitespace(context);
            if (context.jsonStr.Length < context.pos + token.Length)
            {
                // Does not set context.error, so callers that read the error see no message for
                // this failure.
                XDebug.LogWarning("Json parser error: expected token '{0}'.", token);
                return false;
            }
            int j = 0;
            for (; j < token.Length; j++)
            {
                if (Char.ToLowerInvariant(context.jsonStr[context.pos]) != token[j])
                {
                    XDebug.LogWarning("Json parser error: expected token '{0}'.", token);
                    return false;
                }
                context.pos++;
            }
            return true;
        }

        /// <summary>
        /// Parse a ulong string into a ulong.
        /// </summary>
        /// <param name="context">json context.</param>
        /// <param name="value">the output value.</param>
        /// <returns>true iff the ulong string was parse properly.</returns>
        public static bool ParseUlong(Json.ReadContext context, out ulong value)
        {
            // Accepts the value either bare or inside quotes.
            if (!XString.TryParse(GetTokenOrInsideString(context), System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                context.error = string.Format("Expected unsigned integer value  {0}.", GetErrorLine(context));
                XDebug.LogWarning(context.error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parse a signed long value.
        /// </summary>
        /// <param name="context">the current json context.</param>
        /// <param name="value">the output value.</param>
        /// <returns>true iff a long was parsed from the string.</returns>
        public static bool ParseLong(Json.ReadContext context, out long value)
        {
            // TryParseLong sets context.error but does not log; this wrapper adds the warning.
            if (!TryParseLong(context, out value))
            {
                XDebug.LogWarning(context.error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parse a signed integer value.
        /// </summary>
        /// <param name="context">the current json context.</param>
        /// <param name="value">the output value.</param>
        /// <returns>true iff an integer was parsed from the string.</returns>
        public static bool TryParseLong(Json.ReadContext context, out long value)
        {
            // Saved so every failure path can rewind pos to before the value, letting the caller
            // try another parse.
            int token = context.pos;
            string numberStr = GetTokenOrInsideString(context);
            if (!(numberStr != null))
            {
                context.error = string.Format("Expected signed integer value  {0}.", GetErrorLine(context));
                value = 0;
                context.pos = token;
                return false;
            }
            
            bool negative = false;
            // The sign is stripped and applied after parsing, so the value is parsed unsigned; a
            // second '-' makes ulong.TryParse fail.
            if (numberStr.Length > 0 && numberStr[0] == '-')
            {
                negative = true;
                numberStr = numberStr.Substring(1);
            }
            
            ulong valueUint = 0;
            // check for a hex number, assumed to be in the format 0xABCDEF or 0Xabcdef
            if (String.Compare("0x", 0, numberStr, 0, 2, true) == 0)
            {
                if (!(ulong.TryParse(numberStr.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out valueUint)))
                {
                    context.error = string.Format("Expected hexadecimal integer value  {0}.", GetErrorLine(context));
                    value = 0;
                    context.pos = token;
                    return false;
                }
            }
            // check for a normal unsigned integer number
            else if(!(ulong.TryParse(numberStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out valueUint)))
            { 
                context.error = string.Format("Expected integer value  {0}.", GetErrorLine(context));
                value = 0;
                context.pos = token;
                return false;
            }
            
            // The limit is long.MaxValue for both signs, so long.MinValue (-9223372036854775808)
            // cannot be read and is reported out of range.
            if (valueUint > long.MaxValue)
            {
                context.error = string.Format("Integer out of range  {0}.", GetErrorLine(context));
                value = 0;
                context.pos = token;
                return false;
            }
            
            value = negative ? -(long)valueUint : (long)valueUint;
            return true;
        }
    }
}
