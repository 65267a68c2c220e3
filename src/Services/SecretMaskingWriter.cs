using System.IO;
using System.Text;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

// Wraps a writer and passes string output through SessionSecretMask.MaskAll, so credentials
// embedded in text do not reach the underlying stream.
public sealed class SecretMaskingWriter : TextWriter
{
    private TextWriter _inner;
    public SecretMaskingWriter(TextWriter inner) { _inner = inner; }

    public override Encoding Encoding => _inner.Encoding;
    public override IFormatProvider FormatProvider => _inner.FormatProvider;
    public override string NewLine { get => _inner.NewLine; set => _inner.NewLine = value; }

    public override void Write(char value) => _inner.Write(value);
    /// <summary>
    /// Character arrays become a string first, so they get the same masking as Write(string).
    /// </summary>
    public override void Write(char[] buffer, int index, int count)
        => _inner.Write(SessionSecretMask.MaskAll(new string(buffer, index, count)));
    public override void Write(string? value) => _inner.Write(SessionSecretMask.MaskAll(value));
    public override void WriteLine(string? value) => _inner.WriteLine(SessionSecretMask.MaskAll(value));

    // Object overloads route through the masked string path.
    public override void WriteLine(object? value) => WriteLine(value?.ToString());
    public override void Write(object? value) => Write(value?.ToString());

    public override void Flush() => _inner.Flush();
    /// <summary>
    /// Disposing only flushes the inner writer and never disposes it, so it stays usable
    /// afterwards.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) _inner.Flush(); base.Dispose(disposing); }
}
