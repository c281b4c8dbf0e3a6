using System;

/// <summary>
/// An object id kept as text. The default value holds no id.
/// </summary>
public struct Sooid
  {
    private readonly string _id;

    private Sooid(string id)
      {
        _id = id;
      }

    /// <summary>
    /// Reads what ToString writes.
    /// </summary>
    public static Sooid Parse(string s)
      {
        if(String.IsNullOrEmpty(s))
          throw new FormatException("empty sooid");
        return new Sooid(s);
      }

    /// <summary>
    /// Reads the percent-escaped form that compact-text clients send.
    /// </summary>
    public static Sooid Decode(string s)
      {
        return Parse(Uri.UnescapeDataString(s ?? ""));
      }

    public override string ToString()
      {
        if(_id == null)
          throw new InvalidOperationException("sooid holds no id");
        return _id;
      }

    public string ToStringSafe()
      {
        return _id ?? "<null sooid>";
      }
  }
