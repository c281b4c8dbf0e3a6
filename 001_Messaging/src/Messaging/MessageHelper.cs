/*
 * Tells whether a message implements IMutedMessage; nothing else is checked.
 */
using Base;

namespace Messaging
{
    public static class MessageHelper
    {
        public static bool IsMuted(IMessage m)
        {
            return m is IMutedMessage;
        }
    }
}
