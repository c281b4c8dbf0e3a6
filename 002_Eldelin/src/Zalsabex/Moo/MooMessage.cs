/*
 * Holds one named message: an optional content type and a byte payload that MooConnection copies
 * into and out of frames, set from text as UTF-8.
 */
using System;
using System.Text;

namespace Zalsabex.Moo {

    public class MooContent {

        internal byte[] Bytes = new byte[0];

        public void Set(string text) {
            // Null text gives an empty payload.
            Bytes = Encoding.UTF8.GetBytes(text ?? "");
        }

        public string AsString() {
            return Encoding.UTF8.GetString(Bytes);
        }
    }

    public class MooMessage {

        public string     Name        { get; set; }
        public string     ContentType { get; set; }
        public MooContent Content     { get; } = new MooContent();
    }
}
