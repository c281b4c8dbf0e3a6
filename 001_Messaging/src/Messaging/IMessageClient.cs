/*
 * Sends requests without a callback, with a typed callback, or with one that receives each
 * response and its final flag.
 */
namespace Messaging
  {
    public delegate void MessageResponseCallback(IMessage m, bool isFinal);

    public interface IMessageClient
      {
        void SendRequest(IMessage m);
        void SendRequest<T>(IMessage m, System.Action<T> cb) where T : class, IMessage;
        void SendRequest(IMessage m, MessageResponseCallback cb);
      }
  }
