/*
 * Sends one SSH agent request as bytes and returns the reply bytes within a timeout.
 */
namespace ObnoTra.Services.Remote;

public interface ISshAgentTransport
{
    string Label { get; }
    byte[] Roundtrip(byte[] request, TimeSpan timeout);
}
