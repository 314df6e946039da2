/*
 * Defines an exception that carries a message and, optionally, the underlying exception that
 * caused it.
 */
namespace Emds.Engines.Contracts;

public class PythonScriptRunException : Exception
{
    public PythonScriptRunException(string message) : base(message) { }

    public PythonScriptRunException(string message, Exception inner) : base(message, inner) { }
}
