using System;

namespace PELRAVIA {
/// <summary>
/// The first three kinds are structural; the rest carry a value in the matching field of the token.
/// </summary>
enum _TokenType
  {
    /* Token types for Schema language */
    LCurly,
    RCurly,
    Identifier,

    /* Token types for both Schema and Message languages */
    String,
    Int,
    Int64,
    Double,
    Base64Blob,
    Guid,
    Sooid
  }
}
