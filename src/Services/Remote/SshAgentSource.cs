namespace ObnoTra.Services.Remote;

// Which SSH agent supplies keys. Default Auto.
public enum SshAgentSource { Auto, OpenSsh, Pageant }
