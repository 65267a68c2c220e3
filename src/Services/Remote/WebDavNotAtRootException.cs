/*
 * An IOException subtype that carries only a message, which catch blocks can tell apart from other
 * IOExceptions.
 */
using System.IO;

namespace ObnoTra.Services.Remote;

public sealed class WebDavNotAtRootException : IOException
{
    public WebDavNotAtRootException(string message) : base(message) { }
}
