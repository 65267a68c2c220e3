/*
 * Declares the three outcomes of a seal check: valid, invalid, or key unavailable.
 */
using System.Net.Http;
using System.Text.Json;

namespace ObnoTra.Services;

public enum SealCheck { Valid, Invalid, KeyUnavailable }
