/*
 * Writes the V1 text format that _Lexer and TextReader read back. Each element starts with
 * _Indent, which emits a newline and one IndentString per level of _depth, followed by the name, a
 * space and a typed literal whose form tells the lexer its type. _depth is the shared state: begin
 * calls raise it and WriteEndElementList lowers it, so they must pair up. WriteElement drives the
 * same methods from a flat array of descriptors, and TextWriterOptions chooses the layout and
 * whether the prologue is written.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Globalization;

namespace PELRAVIA {

public interface IWriter
  {
    void WriteBeginElementList(string name);
    void WriteBeginDocument(string name, uint version);
    void WriteEndElementList();

    void WriteInt32  (string name, int      v);
    void WriteInt64  (string name, long     v);
    void WriteGuid   (string name, Guid     v);
    void WriteSooid  (string name, Sooid    v);
    void WriteDouble (string name, double   v);
    void WriteBoolean(string name, bool     v);
    void WriteString (string name, string   v);

    void WriteByteStream(string name, byte[] v, int offset, int length);
    void WriteByteStream(string name, byte[] v);

    void WriteElement(params object[] l);

    void Flush();
    void Close();
  }

/// <summary>
/// Defaults are Indent on, newline "\n", four spaces per level and the "V1 {" prologue; Pretty is a
/// default instance.
/// </summary>
public class TextWriterOptions
  {
    private bool   _indent     = true;
    private string _newline    = "\n";
    private string _indentstring = "    ";
    private bool   _prologue   = true;

    /// <summary>
    /// Compact keeps Indent on but uses a space as newline and no indent string, so all output sits
    /// on one line with a space before each element. Both instances are shared and mutable, and
    /// writers read their options on every call.
    /// </summary>
    static TextWriterOptions __compact = new TextWriterOptions{Newline = " ", IndentString = ""};
    static TextWriterOptions __pretty  = new TextWriterOptions();

    public TextWriterOptions()
      {
    }

    public bool Prologue
      {
        get {
          return _prologue;
        }
        set {
          _prologue = value;
        }
      }

    public string Newline
      {
        get {
          return _newline;
        }
        set {
          _newline = value;
        }
      }

    public bool Indent
      {
        get {
          return _indent;
        }
        set {
          _indent = value;
        }
      }

    public string IndentString
      {
        get {
          return _indentstring;
        }
        set {
          _indentstring = value;
        }
      }

    /* We add these two instances of the TextWriter options here for conveniance
     * because we will need to instanciate these two types of configurations in
     * many places.
     */
    public static TextWriterOptions Compact { get { return __compact; } }
    public static TextWriterOptions Pretty  { get { return __pretty;  } }
  }

/* The C# textwriter */
public class TextWriter : IWriter
  {
    private Stream _s;
    private StreamWriter _tw;
    private TextWriterOptions _conf;

    public TextWriter(Stream s) : this(s, TextWriterOptions.Pretty) {}

    public void Close()
      {
        _tw.Close();
      }

    public void Flush()
      {
        _tw.Flush();
      }

    /// <summary>
    /// Starts at 1, the document level opened by the prologue; indentation counts from there even
    /// when no prologue is written.
    /// </summary>
    int _depth = 1;

    public TextWriter(Stream s, TextWriterOptions conf)
      {
        _s = s;
        _conf = conf;

        _tw = new StreamWriter(_s);
        // Each Write then reaches the underlying stream straight away, so output is passed on even
        // if Close is never called.
        _tw.AutoFlush = true;


        if(conf.Prologue)
          _tw.Write("V1 {");
      }

    void _Indent()
      {
        /* Depth 0 == root, 1 == document, 2... == child (i.e. element list depth */
        if(_conf.Indent)
          {
            _tw.Write(_conf.Newline);
            for(int i = 0; i < _depth; i++)
              _tw.Write(_conf.IndentString);
          }
      }

    public void WriteBeginElementList(string name)
      {
        _Indent();
        _tw.Write(name + " {");
        _depth += 1;
      }

    public void WriteBeginDocument(string name, uint version)
      {
        _Indent();
        _tw.Write(name + "V" + version.ToString() + " {");
        _depth += 1;
      }

    public void WriteEndElementList()
      {
        if(_depth == 0)
          throw new InvalidOperationException();

        // Depth drops before indenting so the brace lines up with its opening line: a list opened
        // at depth 1 has children at 2 and its brace at 1.
        _depth -= 1;
        _Indent();
        _tw.Write("}");
      }

    public void WriteInt32(string name, int v)
      {
        _Indent();
        _tw.Write(name + " " + v.ToString(NumberFormatInfo.InvariantInfo));
      }

    public void WriteInt64(string name, long v)
      {
        _Indent();
        // The 'l' suffix marks a 64-bit integer; the lexer strips it and parses the rest as Int64,
        // so 42 is written as "42l".
        _tw.Write(name + " " + v.ToString(NumberFormatInfo.InvariantInfo) + "l");
      }

    public void WriteUInt64(string name, ulong v)
      {
        _Indent();
        _tw.Write(name + " " + v.ToString(NumberFormatInfo.InvariantInfo) + "l");
      }

    public void WriteSooid(string name, Sooid v)
      {
        /* s'{...}' */
        _Indent();
        // A '0' followed by 's' makes the lexer read a quoted Sooid with the same escapes, so this
        // single-quoted, escaped text parses back.
        _tw.Write(name + " 0s" + _EscapeString(v.ToString(), '\''));
      }

    public void WriteGuid(string name, Guid v)
      {
        /* 0g{88909E99-1C6D-4C29-25273DE362FC} */
        _Indent();
        // Guid.ToString() gives the hyphenated form without braces, which the lexer's unbraced
        // path reads up to the first character that cannot belong to a GUID.
        _tw.Write(name + " 0g" + v.ToString());
      }

    public void WriteDouble(string name, double v)
      {
        _Indent();

        string s;
        // Non-finite values have no numeric form: the lexer reads "+inf" and "-inf" as specials,
        // and the reader turns the identifier "nan" into Double.NaN.
        if(v == Double.PositiveInfinity)
          s = "+inf";
        else if(v == Double.NegativeInfinity)
          s = "-inf";
        else if(Double.IsNaN(v))
          s = "nan";
        else
          {
            s = v.ToString(NumberFormatInfo.InvariantInfo).ToLower();
            // Without '.' or 'e' the lexer would read an Int, so whole values get ".0": 3.0
            // formats as "3" and is written as "3.0", while "1E+20" lowers to "1e+20" and stays.
            if(s.IndexOf('.') == -1 && s.IndexOf('e') == -1)
              s += ".0";
          }

        _tw.Write(name + " " + s);
      }

    public void WriteBoolean(string name, bool v)
      {
        _Indent();
        _tw.Write(name + " " + (v ? 't' : 'f'));
      }

    public void WriteString(string name, string v)
      {
        _Indent();
        _tw.Write(name + " " + _EscapeString(v, '"'));
      }

    // Escape the string for output, including the delimeters
    public string _EscapeString(string s, char quote)
      {
        StringBuilder b = new StringBuilder();

        b.Append(quote);

        /* Iterate over all characters and see if we need to escape
         * them.
         */
        foreach(char c in s)
          {
            // Backslash, newline, carriage return and tab become two-character escapes and the
            // chosen quote gets a backslash, so with '"' the text a"b\ becomes "a\"b\\"; the lexer
            // undoes exactly these escapes.
            switch(c)
              {
                case '\n':
                  b.Append("\\n");
                  break;
                case '\r':
                  b.Append("\\r");
                  break;
                case '\t':
                  b.Append("\\t");
                  break;
                case '\\':
                  b.Append("\\\\");
                  break;

                default:
                  {
                    if(c == quote)
                      b.Append('\\');

                    b.Append(c);
                  }
                  break;
              }
          }

        b.Append(quote);
        return b.ToString();
      }

    /* Write out a byte stream in base64 encoding. There are two overloaded
     * versions of this, WriteByteStream(name, v) and .. (name, v, offset, length),
     * which both just write out the string */
    public void WriteByteStream(string name, byte[] v, int offset, int length)
      {
        _Indent();

        _tw.Write(name + " <");
        if(_conf.Indent)
          _tw.Write(_conf.Newline);

        // With Indent on, Convert breaks the base64 every 76 characters and the lines start at
        // column 0, not at the current depth; the lexer skips whitespace inside the brackets.
        Base64FormattingOptions format = _conf.Indent ? Base64FormattingOptions.InsertLineBreaks : Base64FormattingOptions.None;

        _tw.Write(Convert.ToBase64String(v, offset, length, format));

        if(_conf.Indent)
          _tw.Write(_conf.Newline);

        _tw.Write(">");
      }

    public void WriteByteStream(string name, byte[] v)
      {
        WriteByteStream(name, v, 0, v.Length);
      }

    /* Throw an element list into the output */
    public void WriteElement(params object[] l)
      {
        // With is_element_list false only one top-level element is written: (Int32, "a", 1, Int32,
        // "b", 2) writes "a 1" and ignores the rest.
        _WriteElement(l.GetEnumerator(), false);
      }

    /* Uses iterated recursion to go through an array and writes out the contents of
     * these arrays. The descriptors MUST be in proper order.
     */
    public void _WriteElement(IEnumerator l, bool is_element_list)
      {
        // Reads repeating groups of a boxed DataType, a name and a value boxed as exactly the
        // expected type; a list that runs short makes the array enumerator's Current throw
        // InvalidOperationException.
        do {
          l.MoveNext();
          DataType type = (DataType) l.Current;

          /* We're anonymously ending an element list, so don't read in a
           * name */
          if(type == DataType.EndOfElementList)
            {
              WriteEndElementList();
              break;
            }

          l.MoveNext();
          string name = (string) l.Current;

          // Types without a case, such as Root, consume only their name and write nothing.
          switch(type)
            {
              /* Integer types */
              case DataType.Int32:
                l.MoveNext();
                WriteInt32(name, (int) l.Current);
                break;

              case DataType.Int64:
                l.MoveNext();
                if(l.Current is ulong)
                  WriteUInt64(name, (ulong) l.Current);
                else
                  WriteInt64(name, (long) l.Current);
                break;

              /* Boolean */
              case DataType.Boolean:
                l.MoveNext();
                WriteBoolean(name, (bool) l.Current);
                break;

              /* Floating points */
              case DataType.Double:
                l.MoveNext();
                WriteDouble(name, (double) l.Current);
                break;

              /* Strings */
              case DataType.Sooid:
                l.MoveNext();
                WriteSooid(name, (Sooid) l.Current);
                break;

              case DataType.Guid:
                l.MoveNext();
                WriteGuid(name, (Guid) l.Current);
                break;

              case DataType.String:
                l.MoveNext();
                WriteString(name, (string) l.Current);
                break;

              case DataType.ByteStream:
                l.MoveNext();
                WriteByteStream(name, (byte[]) l.Current);
                break;

              /* Nested types require that we iteratively recurse. */
              case DataType.ElementList:
                // For (ElementList, "p", Int32, "x", 1, EndOfElementList) this writes "p {", the
                // recursive call loops to write "x 1", then writes "}" at EndOfElementList and
                // breaks back here.
                WriteBeginElementList(name);
                _WriteElement(l, true);
                break;

              case DataType.Document:
                l.MoveNext();
                if(l.Current is int)
                  {
                    WriteBeginDocument(name, (uint)(int) l.Current);
                  }
                else
                  {
                    WriteBeginDocument(name, (uint) l.Current);
                  }

                _WriteElement(l, true);
                break;
            }
        } while(is_element_list);
      }
  };

}
