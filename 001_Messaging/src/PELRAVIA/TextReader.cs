using System;
using System.IO;
using System.Collections.Generic;

namespace PELRAVIA {

/// <summary>
/// A pull-style reader: each Read() moves to the next element, and the typed getters return the
/// value only when DataType matches.
/// </summary>
public class TextReader : IReader
  {
    /// <summary>
    /// One stack frame per open scope (root, document, element list). Scalar values replace _state
    /// but are never pushed onto the stack.
    /// </summary>
    private class _ParseState
      {
        // type of data read (bool, double...)
        public DataType DataType;

        // name field
        public string   Name;

        // mark count
        public int MarkCount;

        // document version
        public uint DocumentVersion;

        // The following fields are used to store data 
        public int     IntData;
        public long    LongData;
        public double  DoubleData;
        public Guid    GuidData;
        public Sooid   SooidData;
        public bool    BoolData;
        public string  StringData;
        public byte[]  BytesData;
      }

    private _ParseState _state;
    private Stack<_ParseState> _states = new Stack<_ParseState>();

    IEnumerator<_Token> _tokens;

    /* This variable is set to true when we are done; this is to catch
     * the state where only part of a document was provided
     */
    private bool _done;

    private void _Push(_ParseState s)
      {
        _state = s;
        _states.Push(s);
      }

    /// <summary>
    /// Goes back to the enclosing scope and makes it current. Calling this on the root would empty
    /// the stack, and Peek would then throw.
    /// </summary>
    private _ParseState _Pop()
      {
        _states.Pop();
        _state = _states.Peek();
        return _state;
      }

    public TextReader(Stream s)
      {
        _tokens = new _Lexer(s).Tokens;

        // The root frame stays on the stack for the whole life of the reader; _Advance uses the
        // stack count to tell a normal end of input from a truncated one.
        _Push(new _ParseState{Name = "", DocumentVersion = 0, DataType = DataType.Root});
      }

    /* When we hit EOF, we may be in an invalid state. In cases where we
       are supposed to have read in a token but didn't, we throw an exception */
    private _Token _Advance()
      {
        // At end of input with only the root left, this still returns Current, which is the last
        // token yielded.
        if(_tokens.MoveNext() == false)
          if(_states.Count != 1)
            throw new ParseException("Document ended prematurely");

        return _tokens.Current;
      }

    // See IReader.Read()
    private bool _Read()
      {
        /* once we reach the end of the document, always returns false */
        if(_done)
          return false;

        /* We're not sure what the state before readin this token is yet */
        if(_state.DataType == DataType.EndOfElementList)
          {
            // EndOfElementList is reported to the caller first; the actual pop of the scope is
            // delayed until the next Read call.
            _Pop();

            if(_state.DataType == DataType.Root)
              {
                /* if the state is root, we are done. Note that this is a transient state,
                 * and will be overridden as soon as we hit the next Read() */
                _done = true;
                return false;
              }
          }

        /* We want to read in the next token */
        _Token t = _Advance();

        /* See what our old state is. */
        if(_state.DataType == DataType.Root)
          {
            /* A pure v1 inputfile should block start with a 'V1' identifier */
            if(t.Type != _TokenType.Identifier)
              {
                throw new ParseException("Expected 'V1' at start of document",
                                          t.StartLine, t.StartOff);
              }

            try
              {
                /* push a new state instance */
                _Push(new _ParseState{DocumentVersion = t.VersionValue, 
                                      DataType        = DataType.Document});

                /* We do not currently support any others than 'V1' at the
                 * start of the document
                 */
                if(t.VersionValue != 1)
                  throw new InvalidDocumentVersionException(_state.DocumentVersion);

                /* Make sure we have a '{' following the identifier */
                t = _Advance();
                if(t.Type != _TokenType.LCurly)
                  {
                    throw new ParseException("Expected '{' after document version",
                                             t.StartLine, t.StartOff);
                  }

                return true;
              }
            catch(FormatException)
              {
                /* Couldn't read in a number -- all other versions are invalid */
                throw new ParseException("Expected 'V1' at start of document", t.StartLine, t.StartOff);
              }
          }

        else
          {
            if(t.Type == _TokenType.RCurly)
              {
                /* closed a member list; pop out of this state and into the parent */
                _state = new _ParseState{DataType = DataType.EndOfElementList};

                /* Now make sure we aren't at the root block -- the new state will be set to ROOTLEVEL at
                 * the start of the next call. We can't do it now since the application may not have
                 * seen the EndOfMemberList end marker yet. */
                return true;
              }
            else if(t.Type == _TokenType.Identifier)
              {
                /* read the name of this identifier */
                _Token name = _Advance();

                // Every member is written as an identifier name followed by one value token. A '{'
                // token opens a nested list instead of giving a value.
                switch(name.Type)
                  {
                    /* booleans only allow 't' or 'f' values. Other identifiers are forbidden */
                    case _TokenType.Identifier:
                      bool v;
                      if(name.IdentifierValue == "t")
                        v = true;
                      else if(name.IdentifierValue == "f")
                        v = false;
                      else if(name.IdentifierValue == "nan")
                        {
                          _state = new _ParseState{DataType = DataType.Double, DoubleData = Double.NaN,
                                                   Name = t.IdentifierValue};

                          break;
                        }
                      else
                        {
                          /* DOCUMENTS
                           * This is an experimental format and currently not supported 
                           * Since the input token reads up to all non-numeral and non-alphabetic
                           * charaters, we can be sure that the identifier string starts with 'V'
                           */
                          if(name.IdentifierValue.StartsWith("V"))
                            throw new NotSupportedException("Embedded documents not supported yet");

                          else
                            throw new ParseException("Invalid boolean value: " + name.IdentifierValue, 
                                                     t.StartLine, t.StartOff);
                        }

                      _state = new _ParseState{DataType = DataType.Boolean, BoolData = v,
                                               Name = t.IdentifierValue};

                      break;

                    case _TokenType.Double:
                      _state = new _ParseState{DataType = DataType.Double, DoubleData = name.DoubleValue,
                                               Name = t.IdentifierValue};
                      break;

                    case _TokenType.Base64Blob:
                      _state = new _ParseState{DataType = DataType.ByteStream, BytesData = name.Base64Value,
                                               Name = t.IdentifierValue};
                      break;

                    case _TokenType.Int:
                      _state = new _ParseState{DataType = DataType.Int32, IntData  = name.IntValue,
                                               Name = t.IdentifierValue};
                      break;

                    case _TokenType.Sooid:
                      _state = new _ParseState{DataType = DataType.Sooid, SooidData = name.SooidValue,
                                               Name = t.IdentifierValue};
                      break;

                    case _TokenType.Guid:
                      _state = new _ParseState{DataType = DataType.Guid, GuidData = name.GuidValue,
                                               Name = t.IdentifierValue};
                      break;

                    case _TokenType.Int64:
                      _state = new _ParseState{DataType = DataType.Int64, LongData = name.Int64Value,
                                               Name = t.IdentifierValue};
                      break;

                    case _TokenType.String:
                      _state = new _ParseState{DataType = DataType.String, StringData = name.StringValue,
                                               Name = t.IdentifierValue};
                      break;

                    case _TokenType.LCurly:
                      _Push(new _ParseState{DataType = DataType.ElementList, Name = t.IdentifierValue});
                      break;

                    default:
                      throw new ParseException("Unexpected token: " + name.Type.ToString(), name.StartLine, name.StartOff);
                  }

                return true;
              }

            // Any other token where a member was expected, such as a stray value with no name, is
            // an error.
            throw new ParseException("Unexpected token: " + t.Type.ToString(), t.StartLine, t.StartOff);
          }
      }

    // See IReader.Read()
    public bool Read()
      {
        return _Read();
      }

    // See IReader.Skip()
    public bool Skip()
      {
        /* If we are at the root state, we can't skip. Note and letn00bs know */
        if(_state.DataType == DataType.Root)
          throw new Exception("Attempting to Skip() at the root");

        /* If we are in ElementList or Document state, we will skip up until
         * we encounter a EndOfElementList marker */
        if(_state.DataType == DataType.ElementList ||
           _state.DataType == DataType.Document)
          {
            // The pending EndOfElementList pop runs on the next Read, so the stack count at the
            // matching close is what it is now.
            int c = _states.Count;
            while(true)
              {
                if(!Read())
                  return false;

                if(_state.DataType == DataType.EndOfElementList && _states.Count == c)
                  return true;
              }
          }

        /* If we are at a non-nested datatype, we will return immediately. */
        if(_state.DataType == DataType.EndOfElementList)
          return true;

        // Scalar DataType values all have the high bit set, so for these one element has already
        // been consumed and nothing needs skipping.
        if(((byte)_state.DataType & 0x80) != 0)
          return true;

        throw new InvalidOperationException();
      }

    // See IReader.Mark()
    public void Mark()
      {
        // The mark is placed on the innermost open scope. ReadUntilMarker uses it up when that
        // scope closes.
        _states.Peek().MarkCount++;
      }

    // See IReader.ReadUntilMarker()
    public bool ReadUntilMarker()
      {
        if(_state.DataType == DataType.EndOfElementList)
          {
            /* Catches the case where the user tokenized a member list before we
             * hit an actual member of that list. In this case, just return false
             */
            if(_states.Peek().MarkCount > 0)
              {
                _states.Peek().MarkCount--;
                return false;
              }
          }

        return _Read();
      }

    /* Accessors to get to the data that the current state describes. If the
     * state doesn't match, they throw an InvalidOperationException.
     */

    public int Int32
      {
        get {
          if(_state.DataType != DataType.Int32)
            throw new InvalidOperationException();

          return _state.IntData;
        }
      }

    public long Int64
      {
        get {
          if(_state.DataType != DataType.Int64)
            throw new InvalidOperationException();

          return _state.LongData;
        }
      }

    public string String
      {
        get {
          if(_state.DataType != DataType.String)
            throw new InvalidOperationException();

          return _state.StringData;
        }
      }

    public Sooid Sooid
      {
        get {
          if(_state.DataType != DataType.Sooid)
            throw new InvalidOperationException();

          return _state.SooidData;
        }
      }

    public Guid Guid
      {
        get {
          if(_state.DataType != DataType.Guid)
            throw new InvalidOperationException();

          return _state.GuidData;
        }
      }

    public byte[] Bytes
      {
        get {
          if(_state.DataType != DataType.ByteStream)
            throw new InvalidOperationException();

          return _state.BytesData;
        }
      }

    public bool Boolean
      {
        get {
          if(_state.DataType != DataType.Boolean)
            throw new InvalidOperationException();

          return _state.BoolData;
        }
      }

    public double Double
      {
        get {
          if(_state.DataType != DataType.Double)
            throw new InvalidOperationException();

          return _state.DoubleData;
        }
      }

    /* Returns the name of the current token. If the token
     * is anonymous, it returns null; this will happen for
     * anonymously nested lists.
     */
    public string Name
      {
        get {
          return _state.Name;
        }
      }

    public uint DocumentVersion
      {
        get {
          if(_state.DataType != DataType.Document)
            throw new InvalidOperationException();

          return _state.DocumentVersion;
        }
      }

    public DataType DataType
      {
        get {
          return _state.DataType;
        }
      }

  }

}
