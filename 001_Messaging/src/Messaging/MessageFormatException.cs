/*
 * Exception without a message, thrown by the XML decoder on structurally wrong input.
 */
using System;

namespace Messaging
{
    public class MessageFormatException : Exception
    {
        public MessageFormatException()
        {
            
        }
    }
}
