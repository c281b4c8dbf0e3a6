/*
 * Sink that message serialization writes into: one WriteField overload per scalar type,
 * WriteObject and WriteMessage for nested messages, named BeginArray and EndArray calls, then
 * Close.
 */
using System;
using PELRAVIA;

public interface IMessageWriter
  {
    void WriteField(string name, int value);
    void WriteField(string name, string value);
    void WriteField(string name, double value);
    void WriteField(string name, byte[] value);
    void WriteField(string name, bool value);
    void WriteField(string name, Guid value);
    void WriteField(string name, Sooid value);
    void WriteField(string name, long value);

    void WriteObject(string name, IMessage value);

    void BeginArray(string name);
    void EndArray(string name);

    void WriteMessage(string name, IMessage value);
    void Close();
  }
