/// <summary>
/// Sends responses to one request, optionally marked final, and raises Died passing itself.
/// </summary>
public interface IRequestContext
  {
    void SendResponse(IMessage m, bool isFinal);
    void SendResponse(IMessage m);

    event RequestContextDiedDelegate Died;
  }

public delegate void RequestContextDiedDelegate(IRequestContext cx);
