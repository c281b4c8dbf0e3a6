using System;
namespace PELRAVIA {
  /* All input and output operations are determined in terms of these types
   * to remain independent of specific encoding schemes */
  public enum DataType : byte
  {
    /* Starting points */
    Root = 0,
    ElementList = 1,
    Document = 2,
    EndOfElementList = 3,

    /* Basic data types; these have the high bit (0x80) set */
    String      = 129,
    Int32       = 130,
    Int64       = 131,
    Guid        = 132,
    Double      = 133,
    /// <summary>
    /// The gaps in the numbering are kept; the writer and reader switch on these exact values.
    /// </summary>
    ByteStream  = 136,
    Sooid       = 137,
    Boolean     = 143,
  }

}
