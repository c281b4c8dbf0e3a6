using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Security;

using Base;
using PELRAVIA;

namespace Messaging {
/// <summary>
/// Called with the exception raised when writing a message fails.
/// </summary>
public delegate void MessageWriteFailure(Exception e);
/// <summary>
/// Called for each incoming message, with a context used to send responses back.
/// </summary>
public delegate void MessageDispatchCallback(IRequestContext md, IMessage m);
public delegate void MessageServerDiedDelegate();
}
