/*
 * Recognises one-time-password challenges in server text and turns a passphrase into the six-word
 * response. Parse takes algorithm, sequence and seed from the first match of Rx, while HasMarker
 * uses two looser patterns to tell an unusable OTP challenge apart from text with no challenge at
 * all. Respond chains Compute with ToWords. Compute hashes the lowercased seed plus the
 * passphrase, then rehashes the 8-byte folded result sequence more times. ToWords packs the 64
 * bits plus two parity bits into six 11-bit word indices. Intermediate buffers are zeroed as soon
 * as they are replaced.
 */
namespace ObnoTra.Services.Remote
{
    using System;
    using System.Buffers.Binary;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>RFC 2444 / RFC 2289 one-time-password arithmetic.</summary>
    public static class Otp
    {
        /// <summary>
        /// Upper bound on the sequence in both Parse and Compute, which also caps how many rehash
        /// rounds Compute runs.
        /// </summary>
        public const int MaxSequence = 9999;

        /// <summary>
        /// Minimum passphrase length in UTF-16 characters, not bytes.
        /// </summary>
        public const int MinPassphrase = 10;

        public static bool HasMarker(string serverText)
        {
            if (string.IsNullOrEmpty(serverText))
            {
                return false;
            }

            try
            {
                // Marker matches any otp- token or a standalone s/key. Keyword matches such a
                // token followed by blanks and a digit, including algorithm names of up to eight
                // characters that Rx rejects.
                return Marker.IsMatch(serverText) || Keyword.IsMatch(serverText);
            }
            catch (RegexMatchTimeoutException)
            {
                // A timeout counts as a marker, so Parse throws for text it could not scan instead
                // of returning null.
                return true;
            }
        }

        /// <summary>
        /// Returns null only when the text shows no OTP marker. A matched but invalid challenge, or
        /// a marker without a usable match, throws FormatException.
        /// </summary>
        public static Challenge? Parse(string serverText)
        {
            if (string.IsNullOrEmpty(serverText))
            {
                return null;
            }

            Match match;
            try
            {
                match = Rx.Match(serverText);
            }
            catch (RegexMatchTimeoutException)
            {
                throw new FormatException(L10n.T("OTP meydan okuması çözümlenemedi."));
            }

            if (!match.Success)
            {
                if (HasMarker(serverText))
                {
                    throw new FormatException(L10n.T("Sunucu tek kullanımlık parola (OTP) istiyor ama meydan okuma biçimi tanınmadı ya da algoritma desteklenmiyor."));
                }

                return null;
            }

            // The s/key form names no algorithm and maps to MD4. The fallback arm is reached only
            // for sha1, since the alg group matches nothing else.
            var algorithm = match.Groups["skey"].Success
                ? Algorithm.Md4
                : match.Groups["alg"].Value.ToLowerInvariant() switch
                {
                    "md4" => Algorithm.Md4,
                    "md5" => Algorithm.Md5,
                    _ => Algorithm.Sha1,
                };
            // The seq group allows up to ten digits, so values beyond int range are caught here.
            // For example, 12345 exceeds 9999 and throws instead of being truncated by the int
            // cast below.
            if (!long.TryParse(match.Groups["seq"].Value, out var sequence) || sequence > MaxSequence)
            {
                throw new FormatException(string.Format(L10n.T("OTP meydan okumasındaki sıra sayısı çok büyük ({0}); en çok {1} kabul edilir."), match.Groups["seq"].Value, MaxSequence));
            }

            var seed = match.Groups["seed"].Value;
            // Rx admits seeds of up to 64 mostly non-space characters, so the stricter 1–16
            // alphanumeric rule is applied here.
            if (!ValidSeed(seed))
            {
                throw new FormatException(L10n.T("OTP meydan okumasındaki tohum geçersiz (1–16 harf/rakam olmalı)."));
            }

            // Raw keeps the exact matched substring, with the original case of seed and keyword.
            return new Challenge(algorithm, (int)sequence, seed, match.Value);
        }

        public static bool ValidSeed(string seed)
        {
            var length = seed.Length;
            // Only ASCII letters and digits pass, and an empty seed fails on length.
            return length >= 1 && length <= 16 && seed.All(ch => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9');
        }

        public static byte[] Compute(Algorithm alg, string passphrase, string seed, int sequence)
        {
            if (!ValidSeed(seed))
            {
                throw new FormatException(L10n.T("OTP tohumu geçersiz (1–16 harf/rakam olmalı)."));
            }

            // Sequence 0 is allowed and yields the initial folded hash with no further rounds.
            if (sequence is < 0 or > MaxSequence)
            {
                throw new FormatException(string.Format(L10n.T("OTP sıra sayısı 0–{0} olmalı."), MaxSequence));
            }

            if (passphrase.Length < MinPassphrase)
            {
                throw new ArgumentException(string.Format(L10n.T("OTP gizli parolası en az {0} karakter olmalı (RFC 2289)."), MinPassphrase));
            }

            // The seed is lowercased but the passphrase is used as given, and the result is
            // encoded as UTF-8. For example, seed "Ab12" and passphrase "passphrase12" hash the
            // bytes of "ab12passphrase12".
            var initial = Encoding.UTF8.GetBytes(seed.ToLowerInvariant() + passphrase);
            byte[] value;
            try
            {
                value = FoldedHash(alg, initial);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(initial);
            }

            // Each round hashes the previous 8-byte value, so sequence n costs n + 1 hash calls,
            // and each old value is wiped before it is dropped.
            for (var step = 0; step < sequence; step++)
            {
                var next = FoldedHash(alg, value);
                CryptographicOperations.ZeroMemory(value);
                value = next;
            }

            return value;
        }

        /// <summary>
        /// Reduces a digest to 8 bytes by XOR folding. The caller owns the returned array and is
        /// left to clear it.
        /// </summary>
        private static byte[] FoldedHash(Algorithm alg, byte[] data)
        {
            byte[] digest = alg switch
            {
                Algorithm.Md4 => Md4.Hash(data),
                Algorithm.Md5 => MD5.HashData(data),
                _ => SHA1.HashData(data),
            };
            try
            {
                var folded = new byte[8];
                // The 20-byte SHA-1 digest is read as five big-endian words. Words 0, 2 and 4 fold
                // into the first half and words 1 and 3 into the second. Each half is then written
                // little-endian, which reverses the byte order within each 4-byte group.
                if (alg == Algorithm.Sha1)
                {
                    var d0 = BinaryPrimitives.ReadUInt32BigEndian(digest.AsSpan(0));
                    var d1 = BinaryPrimitives.ReadUInt32BigEndian(digest.AsSpan(4));
                    var d2 = BinaryPrimitives.ReadUInt32BigEndian(digest.AsSpan(8));
                    var d3 = BinaryPrimitives.ReadUInt32BigEndian(digest.AsSpan(12));
                    var d4 = BinaryPrimitives.ReadUInt32BigEndian(digest.AsSpan(16));
                    d0 ^= d2;
                    d1 ^= d3;
                    d0 ^= d4;
                    BinaryPrimitives.WriteUInt32LittleEndian(folded.AsSpan(0), d0);
                    BinaryPrimitives.WriteUInt32LittleEndian(folded.AsSpan(4), d1);
                }
                else
                {
                    // MD4 and MD5 give 16 bytes, and byte i is XORed with byte i + 8.
                    for (var i = 0; i < 8; i++)
                    {
                        folded[i] = (byte)(digest[i] ^ digest[i + 8]);
                    }
                }

                return folded;
            }
            finally
            {
                // The full digest is wiped even when folding throws.
                CryptographicOperations.ZeroMemory(digest);
            }
        }

        public static string ToHex(ReadOnlySpan<byte> otp)
        {
            // An 8-byte value gives 16 lowercase hex characters.
            return Convert.ToHexString(otp).ToLowerInvariant();
        }

        /// <summary>
        /// Needs no letter, digit or hyphen before the keyword, blanks or tabs between fields, 1–10
        /// sequence digits, and a seed that stops at whitespace, closing brackets, commas,
        /// semicolons or quotes.
        /// </summary>
        private static readonly Regex Rx = new(
            @"(?<![A-Za-z0-9-])(?:otp-(?<alg>md4|md5|sha1)|(?<skey>s/key))[ \t]+(?<seq>\d{1,10})[ \t]+(?<seed>[^\s\]\)\}>,;""']{1,64})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(250));

        private static readonly Regex Keyword = new(
            @"(?<![A-Za-z0-9-])(?:otp-(?:md4|md5|sha1|[a-z0-9]{1,8})|s/key)[ \t]+\d",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// Needs no sequence after the token, so a bare token such as otp-xyz still counts as a
        /// marker.
        /// </summary>
        private static readonly Regex Marker = new(
            @"(?<![A-Za-z0-9-])(?:otp-[A-Za-z0-9][A-Za-z0-9_.-]*|s/key(?![A-Za-z0-9-]))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(250));

        public static string ToWords(ReadOnlySpan<byte> otp)
        {
            if (otp.Length != 8)
            {
                throw new ArgumentException("OTP 8 bayt olmalı");
            }

            // Big-endian reading makes the first byte supply the top bits of the first word.
            var value = BinaryPrimitives.ReadUInt64BigEndian(otp);
            var parity = 0;
            // Parity is the sum of all 32 two-bit pairs, of which only the low two bits are kept.
            // These become the two extra bits that make up 66 bits.
            for (var shift = 0; shift < 64; shift += 2)
            {
                parity += (int)((value >> shift) & 0b11);
            }

            UInt128 extended = ((UInt128)value << 2) | (UInt128)(parity & 0b11);
            var words = new string[6];
            for (var index = 0; index < 6; index++)
            {
                // Word index k takes bits 65−11k down to 55−11k of the 66-bit value. For example,
                // index 0 shifts right by 55 and index 5 by 0, each masked to 11 bits, so lookups
                // into OtpWords.All range over 0–2047.
                words[index] = OtpWords.All[(int)((extended >> (66 - (11 * (index + 1)))) & 0b111_1111_1111)];
            }

            return string.Join(' ', words);
        }

        public static string Respond(Challenge c, string passphrase)
        {
            var value = Compute(c.Algorithm, passphrase, c.Seed, c.Sequence);
            try
            {
                return ToWords(value);
            }
            finally
            {
                // The 8-byte value is wiped whether or not the word conversion succeeds.
                CryptographicOperations.ZeroMemory(value);
            }
        }

        /// <summary>Whether the configured mode permits the advertised algorithm.</summary>
        public static bool ModeAccepts(string mode, Algorithm alg)
        {
            // Matching is ordinal and case-sensitive. Any other mode string, including null or a
            // lowercase name, rejects every algorithm.
            return mode switch
            {
                "Auto" => true,
                "Md4" => alg == Algorithm.Md4,
                "Md5" => alg == Algorithm.Md5,
                "Sha1" => alg == Algorithm.Sha1,
                _ => false,
            };
        }

        /// <summary>Algorithm display name, ASCII-lowercase as written on the wire.</summary>
        public static string Name(Algorithm a)
        {
            return a switch
            {
                Algorithm.Md4 => "otp-md4",
                Algorithm.Md5 => "otp-md5",
                _ => "otp-sha1",
            };
        }

        /// <summary>Algorithm, sequence and seed of a parsed challenge.</summary>
        public sealed record Challenge(Algorithm Algorithm, int Sequence, string Seed, string Raw);

        /// <summary>OTP hash algorithms.</summary>
        public enum Algorithm
        {
            Md4,
            Md5,
            Sha1,
        }
    }
}
