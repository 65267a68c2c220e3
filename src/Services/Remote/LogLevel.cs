namespace ObnoTra.Services.Remote;

// Severity of a command-log entry.
public enum LogLevel { Info, Command, Response, Warn, Error }
