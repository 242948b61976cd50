/*
 * Exception type that carries only a message, with no extra fields.
 */
using System;

namespace Garverel.Reader.Core.Exceptions
{
    public class InvalidPacketException : Exception
    {
        public InvalidPacketException(string message) : base(message)
        {
        }
    }
}
