using System;

namespace PELRAVIA {
public class ParseException : Exception
  {
    public int Line   { get; private set; }
    public int Offset { get; private set; }

    public ParseException(string message) : base(message)
      {
      }

    public ParseException(string message, int line, int offset)
      : base(String.Format("{0} (line {1}, offset {2})", message, line, offset))
      {
        Line = line;
        Offset = offset;
      }
  }

public class InvalidDocumentVersionException : Exception
  {
    public uint Version { get; private set; }

    public InvalidDocumentVersionException(uint version)
      : base("Unsupported document version: " + version)
      {
        Version = version;
      }
  }
}
