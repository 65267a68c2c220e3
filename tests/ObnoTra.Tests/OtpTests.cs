using ObnoTra.Services.Remote;

namespace ObnoTra.Tests;

public class OtpTests
{
    // RFC 2289 Appendix C: pass phrase "This is a test.", seed "TeSt". The challenge goes through
    // Parse and Respond as FtpLoginFlow sends it; the hex checks the folded hash on its own.
    [Theory]
    [InlineData("otp-md4", 0, "d1854218ebbb0b51", "ROME MUG FRED SCAN LIVE LACE")]
    [InlineData("otp-md4", 1, "63473ef01cd0b444", "CARD SAD MINI RYE COL KIN")]
    [InlineData("otp-md4", 99, "c5e612776e6c237a", "NOTE OUT IBIS SINK NAVE MODE")]
    [InlineData("otp-md5", 0, "9e876134d90499dd", "INCH SEA ANNE LONG AHEM TOUR")]
    [InlineData("otp-md5", 1, "7965e05436f5029f", "EASE OIL FUM CURE AWRY AVIS")]
    [InlineData("otp-md5", 99, "50fe1962c4965880", "BAIL TUFT BITS GANG CHEF THY")]
    [InlineData("otp-sha1", 0, "bb9e6ae1979d8ff4", "MILT VARY MAST OK SEES WENT")]
    [InlineData("otp-sha1", 1, "63d936639734385b", "CART OTTO HIVE ODE VAT NUT")]
    [InlineData("otp-sha1", 99, "87fec7768b73ccf9", "GAFF WAIT SKID GIG SKY EYED")]
    public void Answers_match_rfc2289_examples(string alg, int count, string hex, string words)
    {
        var c = Otp.Parse($"331 Response to {alg} {count} TeSt required for user.")!;
        Assert.Equal(words, Otp.Respond(c, "This is a test."));
        Assert.Equal(hex, Otp.ToHex(Otp.Compute(c.Algorithm, "This is a test.", c.Seed, c.Sequence)));
    }
}
