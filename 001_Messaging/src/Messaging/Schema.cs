/*
 * Shared messaging types: field-type codes, a binary message with schema and type ids and stream
 * serialization, logging and pretty-print hooks, and a message factory delegate.
 */
using System;
using System.IO;
using PELRAVIA;

namespace Messaging {
public enum SchemaFieldType
  {
    /// <summary>
    /// Members after Unknown count up from 1, so Boolean is 1 and Sooid is 11.
    /// </summary>
    Unknown = 0,

    Boolean,
    Integer,
    Real,
    ByteStream,
    String,
    Object,
    Enum,

    Integer64,
    Guid,
    Message,
    Sooid
  }
  
public interface IBinaryMessage: IMessage, ICloneable
  {
    int SchemaId { get; }
    int TypeId   { get; }

    void Serialize(Stream s);
    void Deserialize(byte[] r, ref int pos);
  }

public interface ICustomLogMessage
  {
    string ToStringForLog();
  }

public interface IPrettyPrintMessage
  {
    string ToPrettyString();
  }

public delegate IMessage MessageInstantiateFunction();
}
