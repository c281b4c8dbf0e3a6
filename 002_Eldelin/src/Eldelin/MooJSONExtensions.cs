/*
 * Extension methods that read a JSON object out of an incoming Moo message and build named replies
 * with optional JSON bodies. Complete and Continue both build their message through MakeResponse
 * and differ only in which context method receives it.
 */
using Base;
using Zalsabex.Exceptions;
using Zalsabex.Moo;

namespace Eldelin {
    public static class MooJSONExtensions {

        public static JDictionary GetJDictionaryContent(this MooMessage msg) {
            // The content type must match exactly; any other value, including null, throws.
            if (msg.ContentType != "application/json")
                throw new System.Exception(string.Format("invalid content type {0}", msg.ContentType ?? "NULL"));

            string jtext;
            try {
                jtext = msg.Content.AsString();
            } catch (System.Exception e) {
                throw new System.Exception("could not get content from moo message", e);
            }

            try {
                // JSON that parses but is not an object fails the cast and is reported with the
                // same message as unparsable text, raw text included.
                return (JDictionary)JSON.JsonDecode(jtext);
            }
            catch (System.Exception e) {
                throw new System.Exception(string.Format("could not parse content into a JSON object: {0}", jtext), e);
            }
        }

        public static void Complete(this MooRequestContext rcx, string name, JDictionary jd = null) => rcx.Complete(MakeResponse(name, jd));
        public static void Continue(this MooRequestContext rcx, string name, JDictionary jd = null) => rcx.Continue(MakeResponse(name, jd));

        static MooMessage MakeResponse(string name, JDictionary jd = null) {
            MooMessage rp = new MooMessage() {
                Name = name
            };
            // Without a body the reply carries only its name and no content type.
            if (jd != null) {
                rp.ContentType = "application/json";
                rp.Content.Set(jd.ToOneLine());
            }
            return rp;
        }
    }
}
