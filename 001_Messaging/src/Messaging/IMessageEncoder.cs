/*
 * Encodes requests and responses with their ids, responses with a final flag, or bare messages,
 * then Close.
 */
using PELRAVIA;

namespace Messaging {
    public interface IMessageEncoder
      {
        void EncodeResponse(IMessage m, bool isFinal, int requestId);
        void EncodeRequest(IMessage m, int requestId);
        void EncodeMessage(IMessage m);
        void Close();
      }
}
