namespace ObnoTra.Services;

/// <summary>
/// A proxy setting that cannot be used (bad type, host, port, user or password). ProxyResolver
/// throws it instead of quietly connecting directly; the message says what to fix.
/// </summary>
public sealed class ProxyConfigException(string message) : Exception(message);
