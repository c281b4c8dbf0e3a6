using System;

namespace PELRAVIA {
public interface IReader
  {
    /* State changing read functions */
    bool Read();
    bool Skip();
    /// <summary>
    /// Marks the current scope so that ReadUntilMarker returns false at its end instead of moving
    /// out of it.
    /// </summary>
    void Mark();
    /// <summary>
    /// Works like Read, but returns false once at the end of a marked scope.
    /// </summary>
    bool ReadUntilMarker();

    /* State querying functions. Throws InvalidOperationException if the
     * caller attempts to access a type that the lexer doesn't currently
     * hold. */
    int Int32 { get; }
    long Int64 { get; }
    string String { get; }
    Guid Guid { get; }
    Sooid Sooid { get; }
    byte[] Bytes { get; }
    bool Boolean { get; }
    double Double { get; }

    /* Identifier name of the current element */
    string Name { get; }

    /* Document version for emebded documents */
    uint DocumentVersion { get; }

    /* This is the workhorse function because it denotes the current type which
     * need to be read in order to not type reference. In order to avoid tons of
     * casting errors, do not let the user instantiate the IReader object by himself */
    DataType DataType { get; }
  }

}
