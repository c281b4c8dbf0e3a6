using System;
using Messaging;

namespace Example
{
    /// <summary>
    /// Reads compact-text requests from standard input and answers each one with a copy of itself,
    /// written as XML to standard output.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var dec = new JavascriptMessageDecoder(Console.OpenStandardInput());
            var enc = new XmlMessageEncoder(Console.Out);
            var server = new MessageServer(dec, enc, true);
            server.DispatchRequest += (rc, m) => rc.SendResponse((IMessage)m.Clone(), true);
            server.DispatchRequests();
            enc.Close();
        }
    }
}
