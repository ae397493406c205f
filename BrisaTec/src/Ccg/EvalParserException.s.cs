/*
 * Exception hierarchy for the Eval parser: a common base and subclasses for an unexpected token, a
 * type error and an internal failure. The base's parameterless and inner-exception constructors
 * are protected, so outside code can build a base instance only from a message.
 */
using System;

namespace BrisaTec.Ccg
{
    public class EvalParserException : Exception
    {
        protected EvalParserException() {}
        public EvalParserException(string message) : base(message) {}
        protected EvalParserException(string message, Exception innerException) : base(message, innerException) {}
    }

    //--------------------------------------------------------------------------

    public class ExpectedTokenException : EvalParserException
    {
        /// <summary>
        /// Converts the expected token type to display text with EvalLexer.Format, then reuses the
        /// string overload.
        /// </summary>
        public ExpectedTokenException(TokenType expectedTokenType, Token actualToken)
            : this(EvalLexer.Format(expectedTokenType), actualToken) {}
        public ExpectedTokenException(string expected, Token actualToken)
            : base($"Line {actualToken.Line}, Char {actualToken.OffsetInLine}: " +
                   $"Unexpected \"{actualToken.Text}\" Expected \"{expected}\"") {}
    }

    //--------------------------------------------------------------------------

    public class EvalTypeException : EvalParserException
    {
        public EvalTypeException(string message) : base(message) {}
    }

    //--------------------------------------------------------------------------

    public class InternalEvalParseException : EvalParserException
    {
        public InternalEvalParseException(string message) : base(message) {}
        public InternalEvalParseException(string message, Exception innerException) : base(message, innerException) {}
    }
}
