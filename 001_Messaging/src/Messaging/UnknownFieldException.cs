/*
 * Exception with a text; the XML decoder catches it to skip unknown fields.
 */
using System;
using Base;

namespace Messaging
{
    public class UnknownFieldException : Exception
    {
        public UnknownFieldException(string s)
            : base(s)
        {
            
        }
    }
}
