/*
 * Checks that Md4.Hash of an RFC 1320 test input, as ASCII bytes, gives the expected digest in
 * lowercase hex.
 */
using System.Text;
using ObnoTra.Services.Remote;

namespace ObnoTra.Tests;

public class Md4Tests
{
    // RFC 1320 test suite.
    [Theory]
    [InlineData("12345678901234567890123456789012345678901234567890123456789012345678901234567890", "e33b4ddc9c38f2199c3e7b164fcc0536")]
    public void Hash_matches_rfc_vectors(string input, string hex) =>
        Assert.Equal(hex, Convert.ToHexString(Md4.Hash(Encoding.ASCII.GetBytes(input))).ToLowerInvariant());
}
