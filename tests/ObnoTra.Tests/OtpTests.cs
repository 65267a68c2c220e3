using ObnoTra.Services.Remote;

namespace ObnoTra.Tests;

public class OtpTests
{
    // RFC 2289 Appendix C: pass phrase "This is a test.", seed "TeSt". The challenge goes through
    // Parse and Respond as FtpLoginFlow sends it; the hex checks the folded hash on its own.
    [Theory]
    [InlineData("otp-md4", 99, "c5e612776e6c237a", "NOTE OUT IBIS SINK NAVE MODE")]
    [InlineData("otp-md5", 99, "50fe1962c4965880", "BAIL TUFT BITS GANG CHEF THY")]
    [InlineData("otp-sha1", 99, "87fec7768b73ccf9", "GAFF WAIT SKID GIG SKY EYED")]
    public void Answers_match_rfc2289_examples(string alg, int count, string hex, string words)
    {
        var c = Otp.Parse($"331 Response to {alg} {count} TeSt required for user.")!;
        Assert.Equal(words, Otp.Respond(c, "This is a test."));
        Assert.Equal(hex, Otp.ToHex(Otp.Compute(c.Algorithm, "This is a test.", c.Seed, c.Sequence)));
    }
}
