/*
 * Cloneable message contract: type name, serialization into an IMessageWriter, field setting by
 * name, validation and clearing.
 */
using System;

using PELRAVIA;

public interface IMessage : ICloneable
  {
    string MessageTypeName { get; }

    void Serialize(IMessageWriter writer);

    void SetField(string name, object value);
    IMessage MakeObjectField(string name);

    void Validate(string prefix);
    void Clear();
  }
