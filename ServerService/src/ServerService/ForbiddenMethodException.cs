/*
 * Exception type that only passes a message to Exception.
 */
using System;

namespace ServerService
{
    public class ForbiddenMethodException : Exception
    {
        public ForbiddenMethodException(string message) : base(message) { }
    }
}
