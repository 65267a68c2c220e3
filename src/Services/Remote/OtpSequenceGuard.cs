/*
 * Remembers, per connection identity and seed, the lowest OTP sequence used so far in this
 * process, so a challenge that reuses or raises it can be refused. Callers build a key with Key,
 * consult Check before responding and call Record afterwards. Reset drops every entry.
 */
namespace ObnoTra.Services.Remote
{
    using System;
    using System.Collections.Concurrent;
    using System.Globalization;

    /// <summary>One-way fence against sequence regression (RFC 2444 §4). Process-local by design.</summary>
    public static class OtpSequenceGuard
    {
        private static readonly ConcurrentDictionary<string, int> Last = new(StringComparer.Ordinal);

        public const int LowSequence = 10;

        public static string Key(string route, string user, string host, int port, Otp.Algorithm alg, string seed)
        {
            // The user is kept as given, while route, host and seed are normalised.
            var fields = new[] { route.Trim().ToLowerInvariant(), user, host.Trim().ToLowerInvariant(), port.ToString(CultureInfo.InvariantCulture), Otp.Name(alg), seed.ToLowerInvariant() };
            return string.Join('|', fields);
        }

        public static bool Check(string key, int sequence, out int last)
        {
            // An unknown key passes. A known key passes only when the sequence does not exceed the
            // recorded minimum.
            return !Last.TryGetValue(key, out last) || sequence <= last;
        }

        public static void Record(string key, int sequence)
        {
            Last.AddOrUpdate(key, sequence, (_, old) => Math.Min(old, sequence));
        }

        public static void Reset() => Last.Clear();
    }
}
