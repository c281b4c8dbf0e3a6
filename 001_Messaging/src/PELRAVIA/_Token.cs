using System;

namespace PELRAVIA {
struct _Token
  {
    public _TokenType Type;
    public int        StartLine;
    public int        StartOff;

    public string     IdentifierValue;
    public string     StringValue;
    public int        IntValue;
    public long       Int64Value;
    public double     DoubleValue;
    public byte[]     Base64Value;
    public Guid       GuidValue;
    public Sooid      SooidValue;

    /// <summary>
    /// The number after the 'V' of an identifier such as "V1".
    /// </summary>
    public uint VersionValue
      {
        get {
          uint v;
          if(IdentifierValue == null || !IdentifierValue.StartsWith("V") || !UInt32.TryParse(IdentifierValue.Substring(1), out v))
            throw new FormatException("not a version identifier: " + IdentifierValue);
          return v;
        }
      }
  }
}
