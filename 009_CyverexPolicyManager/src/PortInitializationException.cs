namespace Cyverex.PolicyManager
{
  using System;

  /// <summary>
  /// Error initializing COM port
  /// </summary>
  internal class PortInitializationException : Exception
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="PortInitializationException"/> class.
    /// </summary>
    /// <param name="message">Text of the exeption.</param>
    public PortInitializationException(string message)
        : base(message)
    {
    }
  }
}
