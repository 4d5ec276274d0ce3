namespace GardeVo.QuareVik.Core.Exceptions;

/// <summary>
/// Raised when the program cannot go on, such as when it is started under a lifetime it does not
/// support.
/// </summary>
public sealed class ApplicationException(string message) : Exception(message);
