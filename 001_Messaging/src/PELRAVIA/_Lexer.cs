using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace PELRAVIA {

/// <summary>
/// Splits the text format into tokens, and tracks the line and character offset of each token so
/// parse errors can say where they happened.
/// </summary>
class _Lexer
  {
    private StreamReader _tr;
    private int _line = 1;
    /// <summary>
    /// Starts at -1 because _Read increments it before returning, so the first character gets
    /// offset 0.
    /// </summary>
    private int _off = -1;

    public _Lexer(Stream s)
      {
        _tr = new StreamReader(s);
      }

    // Read a character from the file; if it returns zero, there's no character left
    private char _Read()
      {
        int b;

        // We shouldn't get IOExceptions because that would mean a permissions
        // problem or that we opened a directory or something; all of these
        // should have been checked before this constructor is called.
        try {
          b = _tr.Read();
        }
        catch(IOException)
          {
            // An I/O failure looks the same as end of input, so callers only ever check for '\0'.
            return '\0';
          }

        // Getting -1 back from .Read() means end-of-file
        if(b == -1)
          {
            return '\0';
          }

        /* Keep track of the current line number and offset with respect to
         * the beginning of the file */
        _off++;
        if(b == '\n')
          _line++;

        return (char)b;
      }

    // Checks to see if the given character is in [0-9A-Fa-f]
    private bool IsHexDigit(char c)
      {
        switch(c) {
          case 'a': case 'A':
          case 'b': case 'B':
          case 'c': case 'C':
          case 'd': case 'D':
          case 'e': case 'E':
          case 'f': case 'F':
            return true;
        }

        return Char.IsDigit(c);
      }

    /* Checks to see if the given character is a valid Hex number, a '{', '}'
     * or '-'; the three last are used for parsing Guids.
     */
    public bool IsGuidChar(char c)
      {
        return IsHexDigit(c) || c == '{' || c == '}' || c == '-';
      }

    /// <summary>
    /// This is a lazy iterator, so nothing is read from the stream until the caller calls MoveNext.
    /// Reaching end of input in the middle of a token ends the sequence without an error.
    /// </summary>
    public IEnumerator<_Token> Tokens
      {
        get {
          char c = '\0';
          // Set when a token was ended by a character it does not own, so that character is reused
          // as the start of the next token.
          bool keep = false;
          _Token r;

          /* This loop will run until we are done parsing the input */
          LOOP:

          while(true)
            {
              /* Read the next character unless the previous token left one for us */
              if(keep)
                keep = false;
              else
                {
                  c = _Read();
                  if(c == 0)
                    yield break;
                }

              /* Skip whitespaces */
              while(Char.IsWhiteSpace(c))
                {
                  // Jumping back to LOOP reads a fresh character, so the whitespace is dropped.
                  goto LOOP;
                }

              /* Generate tokens that are consumed directly */
              if(c == '{')
                {
                  yield return new _Token{Type = _TokenType.LCurly, StartOff = _off, StartLine = _line};
                  goto LOOP;
                }

              if(c == '}')
                {
                  yield return new _Token{Type = _TokenType.RCurly, StartOff = _off, StartLine = _line};
                  goto LOOP;
                }

              /* Parse identifiers */
              if(Char.IsLetter(c) || c == '_' || c == ':')
                {
                  StringBuilder b = new StringBuilder();
                  int l = 1;
                  int line = _line;

                  b.Append(c);
                  c = _Read();
                  // If the input ends directly after an identifier, that identifier is never
                  // produced.
                  if(c == 0)
                    yield break;

                  while(true)
                    {
                      if(!(Char.IsLetter(c) || Char.IsDigit(c) || c == '_' || c == '.' || c == ':'))
                        {
                          yield return new _Token
                            {
                              Type = _TokenType.Identifier,
                              StartOff = _off - l,
                              StartLine = line,
                              IdentifierValue = b.ToString()
                            };

                          /* The character that ended the identifier starts the next token */
                          keep = true;
                          break;
                        }
                      else
                        {
                          l++;
                          b.Append(c);

                          c = _Read();
                          if(c == 0)
                            yield break;
                        }
                    }
                }

              // Read in base64-encoded string
              else if(c == '<')
                {
                  _Token t = new _Token{Type = _TokenType.Base64Blob, StartOff = _off,
                                        StartLine = _line};

                  StringBuilder b = new StringBuilder();

                  c = _Read();
                  if(c == 0)
                    yield break;

                  while(c != '>')
                    {
                      if(Char.IsWhiteSpace(c))
                        {
                          /* Base64 ignores whitespace, so ignore it too */
                          c = _Read();
                          if(c == 0)
                            yield break;
                        }
                      else
                        {
                          b.Append(c);

                          c = _Read();
                          if(c == 0)
                            yield break;
                        }
                    }

                  // Convert.FromBase64String throws FormatException on bad input, and this is not
                  // wrapped in a ParseException. "<>" gives an empty array.
                  t.Base64Value = Convert.FromBase64String(b.ToString());
                  yield return t;
                }

              // Read in string constant
              else if(c == '\'' || c == '"' || c == '|' || c == '`')
                {
                  StringBuilder b = new StringBuilder();
                  char quote = c;
                  _Token t = new _Token{Type = _TokenType.String, StartOff = _off, StartLine = _line};

                  c = _Read();
                  if(c == 0)
                    yield break;

                  while(c != quote)
                    {
                      if(c == '\\')
                        {
                          /* The next character should be an escape */
                          c = _Read();
                          if(c == 0)
                            yield break;

                          switch(c)
                            {
                              case 'n':
                                b.Append('\n');
                                break;
                              case 'r':
                                b.Append('\r');
                                break;
                              case 't':
                                b.Append('\t');
                                break;
                              default:
                                b.Append(c);
                                break;
                            }
                        }
                      else
                        {
                          b.Append(c);
                        }

                      c = _Read();
                      if(c == 0)
                        yield break;
                    }

                  t.StringValue = b.ToString();
                  yield return t;
                }

              else if(c == '-' || c == '+' || Char.IsDigit(c))
                {
                  // Make a new token which is the default
                  r = new _Token{StartOff = _off, StartLine = _line};
                  StringBuilder b = new StringBuilder();
                  b.Append(c);

                  // Only one of guid, xhex, sooid and isZero can be set, and which one depends only
                  // on the character after a leading '0'.
                  bool guid = false;
                  bool xhex = false;
                  bool sooid = false;
                  bool isZero = false;

                  /* It can get tricky here because we accept hex and float
                   * notation, there can be at max. one '.' a float or an 'x' for hex
                   * notation. We also need to stop after we see a letter; these letters
                   * may signal the type of the number (i.e. ulong)
                   */
                  if(c == '0')
                    {
                      /* The next character may signal the type! (i know, that's a hack...)
                       *  'x' -> hex
                       *  'g' -> guid
                       *  's' -> quoted sooid
                       *  ' ' or space or nl -> 0 (only zero needs this)
                       *
                       *  Special handling for '0':
                       *   If the next character is a digit, '.', 'e', 'E' or 'l', assume a real
                       *   number is coming
                       *   If followed by any other character, this is "0", and that character
                       *   starts the next token
                       */
                      c = _Read();
                      if(c == 0)
                        yield break;

                      if(c == 'x')
                        xhex = true;
                      else if(c == 'g')
                        guid = true;
                      else if(c == 's')
                        sooid = true;
                      else if(!(Char.IsDigit(c) || c == '.' || c == 'e' || c == 'E' || c == 'l'))
                        isZero = true;

                      // The marker character is kept in b, so hex parsing later skips the first
                      // two characters ("0x").
                      if(!isZero)
                        {
                          b.Append(c);

                          c = _Read();
                          if(c == 0)
                            yield break;
                        }
                    }
                  else
                    {
                      /* not zero. make sure there's a next character.... */
                      c = _Read();
                      if(c == 0)
                        yield break;
                    }

                  /* GUIDS */
                  if(guid)
                    {
                      /* {88909E99-1C6D-4C29-25273DE362FC} */

                      StringBuilder sb = new StringBuilder();
                      // Braces are kept in b but left out of sb, so new Guid gets just the hex
                      // digits and dashes. A '}' belongs to the GUID only when it opened with '{'.
                      // A badly formed GUID makes the Guid constructor throw FormatException, and
                      // this is not wrapped.
                      bool braced = c == '{';
                      while(IsGuidChar(c) && (braced || c != '}'))
                        {
                          b.Append(c);

                          if(IsHexDigit(c) || c == '-')
                            sb.Append(c);

                          bool closed = c == '}';
                          c = _Read();
                          if(c == 0)
                            yield break;
                          if(closed)
                            break;
                        }

                      r.Type = _TokenType.Guid;
                      r.GuidValue = new Guid(sb.ToString());
                      yield return r;
                      keep = true;
                      goto LOOP;
                    }

                  // Hex literals
                  else if(xhex)
                    {
                      while(IsHexDigit(c))
                        {
                          b.Append(c);
                          c = _Read();
                          if(c == 0)
                            yield break;
                        }

                      // Drops the "0x" prefix. For example "0x1F" gives "1F", which is 31.
                      // Int32.Parse with HexNumber does not accept a sign, so "-0x.." fails.
                      string s = b.ToString(2, b.Length - 2);

                      r.Type = _TokenType.Int;
                      r.IntValue = Int32.Parse(s, NumberStyles.HexNumber);

                      yield return r;
                      keep = true;
                      goto LOOP;
                    }

                  else if(isZero)
                    {
                      r.Type = _TokenType.Int;
                      r.IntValue = 0;
                      yield return r;

                      /* The character after the zero starts the next token */
                      keep = true;
                      // continue goes back to the top with keep set, so the character after the
                      // zero is looked at again (whitespace is then skipped).
                      continue;
                    }

                  else if(sooid)
                    {
                      // The text after "0s" must be a quoted string using the same quote and
                      // escape rules as ordinary strings; it is then handed to Sooid.Parse.
                      if(c == '\'' || c == '"' || c == '|' || c == '`')
                        {
                          b = new StringBuilder();
                          char quote = c;
                          r = new _Token{Type = _TokenType.Sooid, StartOff = _off, StartLine = _line};

                          c = _Read();
                          if(c == 0)
                            yield break;

                          while(c != quote)
                            {
                              if(c == '\\')
                                {
                                  /* The next character should be an escape */
                                  c = _Read();
                                  if(c == 0)
                                    yield break;

                                  switch(c)
                                    {
                                      case 'n':
                                        b.Append('\n');
                                        break;
                                      case 'r':
                                        b.Append('\r');
                                        break;
                                      case 't':
                                        b.Append('\t');
                                        break;
                                      default:
                                        b.Append(c);
                                        break;
                                    }
                                }
                              else
                                {
                                  b.Append(c);
                                }

                              c = _Read();
                              if(c == 0)
                                yield break;
                            }

                          r.SooidValue = Sooid.Parse(b.ToString());
                          yield return r;
                          continue;
                        }

                      throw new ParseException("Bad quote start: " + c.ToString(),
                                               r.StartLine, r.StartOff);
                    }

                  /* REALS and INTS */
                  else
                    {
                      string n = b.ToString();
                      bool dotseen = n.Contains(".");
                      // b so far holds only the first one or two characters, so these flags only
                      // catch a marker that is right after a leading '0'.
                      bool real = n.Contains("e") || n.Contains("E");
                      bool int64 = n.Contains("l");
                      bool special = n.Contains("n");

                      // A sign is accepted anywhere in the number, so exponents such as "1e-5" are
                      // allowed. Whether other sign positions are valid is left to the Parse call
                      // below.
                      while(Char.IsDigit(c) || c == '.' || c == 'e' ||
                            c == 'E' || c == 'l' || c == '-' || c == '+' ||
                            c == 'n' || c == 'i' || c == 'f')
                        {
                          b.Append(c);

                          // Once the 'l' suffix has been seen, any further number character is an
                          // error, so 'l' must be the last character.
                          if(int64)
                            throw new ParseException("Bad number: " + b.ToString(),
                                                     r.StartLine, r.StartOff);

                          if(c == 'l')
                            {
                              if(int64)
                                throw new ParseException("Bad number: " + b.ToString(),
                                                         r.StartLine, r.StartOff);
                              int64 = true;
                            }
                          else if(c == '.')
                            {
                              if(dotseen)
                                throw new ParseException("Bad number: " + b.ToString(),
                                                         r.StartLine, r.StartOff);
                              dotseen = true;
                            }
                          else if(c == 'i' || c == 'n' || c == 'f' || c == 'a')
                            {
                              special = true;
                            }
                          else if(c == 'e' || c == 'E')
                            {
                              if(real)
                                throw new ParseException("Bad number: " + b.ToString(),
                                                         r.StartLine, r.StartOff);
                              real = true;

                            }

                          c = _Read();
                          if(c == 0)
                            yield break;
                        }

                      // The only special forms accepted are "+inf" and "-inf". NaN is written as a
                      // bare identifier "nan", which the reader handles.
                      if(special)
                        {
                          switch(b.ToString())
                            {
                              case "+inf":
                                r.Type = _TokenType.Double;
                                r.DoubleValue = double.PositiveInfinity;
                                goto END_NUMBER;

                              case "-inf":
                                r.Type = _TokenType.Double;
                                r.DoubleValue = double.NegativeInfinity;
                                goto END_NUMBER;

                              default:
                                throw new ParseException("Bad special real: " + b.ToString(),
                                                         r.StartLine, r.StartOff);
                            }
                        }

                      // A number with an exponent is treated as a Double even when it has no '.'.
                      if(real)
                        dotseen = true;

                      if(int64 && dotseen)
                        throw new ParseException("Bad number: " + b.ToString(),
                                                 r.StartLine, r.StartOff);

                      try
                        {
                          if(dotseen)
                            {
                              r.Type = _TokenType.Double;
                              r.DoubleValue = Double.Parse(b.ToString(), NumberFormatInfo.InvariantInfo);
                            }
                          else if(int64)
                            {
                              r.Type = _TokenType.Int64;
                              // Drops the trailing 'l'. For example "42l" gives Int64 42.
                              r.Int64Value = Int64.Parse(b.ToString(0, b.Length-1), NumberFormatInfo.InvariantInfo);
                            }
                          else
                            {
                              r.Type = _TokenType.Int;
                              // Int32.Parse raises OverflowException for values out of range, and
                              // this is not turned into a ParseException.
                              r.IntValue = Int32.Parse(b.ToString(), NumberFormatInfo.InvariantInfo);
                            }
                        }
                      catch(FormatException)
                        {
                          throw new ParseException("Bad number: " + b.ToString(),
                                                   r.StartLine, r.StartOff);
                        }

                      END_NUMBER:
                      yield return r;
                      keep = true;
                    }
                }
            }
        }
      } // end Tokens()
  }

}
