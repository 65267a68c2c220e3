/*
 * Three-valued presence result; Unknown is kept apart from Exists and Absent.
 */
namespace ObnoTra.Services.Remote;

public enum PresenceState { Exists, Absent, Unknown }
