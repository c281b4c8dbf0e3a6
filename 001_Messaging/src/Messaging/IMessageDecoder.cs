/*
 * Decodes requests, responses or bare messages, returning ids and final flags as out parameters.
 */
using PELRAVIA;

namespace Messaging {
    public interface IMessageDecoder
      {
        IMessage DecodeRequest(out int requestId);
        IMessage DecodeResponse(out int requestId, out bool isFinal);
        IMessage DecodeMessage();
      }
}
