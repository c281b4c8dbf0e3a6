using System;

namespace Base
{
    public static class UID
    {
        public static bool TryDecodeGUID(string text, out Guid g)
        {
            return Guid.TryParse(text, out g);
        }
    }

    public static class UserAgentStrings
    {
        public const string ZalsabexInternal = "ZalsabexInternal/1.0";
    }
}
