/*
 * Forwards command-line arguments to Cli.RunAsync, whose result becomes the exit code.
 */
using System.Threading.Tasks;
using ObnoTra.Cli;

namespace ObnoTra.Cli;

/// <summary>CLI entry point (shared).</summary>
public static class Program
{
    public static Task<int> Main(string[] args) => Cli.RunAsync(args);
}
