/*
 * Exception for token failures that carries a TokenErrorCodes value in Code; each constructor
 * taking a code chains to the three-argument one, passing null for any message or inner exception
 * it lacks.
 */
using System;

namespace ServerService
{
    [Serializable]
    public class TokenException : Exception
    {
        public TokenException(TokenErrorCodes code, string message, Exception innerException) : base(message, innerException)
        {
            Code = code;
        }
        public TokenException(TokenErrorCodes code, string message) : this(code, message, null)
        {
            Code = code;
        }
        public TokenException(TokenErrorCodes code, Exception innerException) : this(code, null, innerException)
        {
            Code = code;
        }
        public TokenException(TokenErrorCodes code) : this(code, null, null)
        {
            Code = code;
        }


        /// <summary>
        /// Code is not set here, so it keeps the default value of TokenErrorCodes.
        /// </summary>
        public TokenException(string message) : base(message)
        {
        }

        public TokenException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public TokenErrorCodes Code { get; set; }
    }
}
