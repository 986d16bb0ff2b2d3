/*
 * Sealed exception type with the standard message and inner-exception constructors, plus the
 * constructor runtime serialization needs.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.Graph.PowerShell.Expressions.Parsing
{
  [Serializable()]
  public sealed class PsExpressionParsingException : Exception
  {
    public PsExpressionParsingException()
    {
    }

    public PsExpressionParsingException(string message) : base(message)
    {
    }

    /// <summary>
    /// Deserialization calls this; it can be private because the class is sealed, and the base
    /// restores the stored exception state.
    /// </summary>
    private PsExpressionParsingException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public PsExpressionParsingException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
