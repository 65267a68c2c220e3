namespace ObnoTra.Services.Remote;

// Whether a remote path exists, or could not be determined.
public enum PathState { Exists, Missing, Unknown, Unsupported }
