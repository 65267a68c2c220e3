/*
 * Four severity levels, High through Info, with underlying values 0 to 3.
 */
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Scan;

public enum Severity { High, Medium, Low, Info }
