using System.Windows.Input;

namespace ObnoTra.Views;

/// <summary>Bir işlev tuşunun (F1–F12) atanmış komutu, etiketi ve ipucu.</summary>
public sealed record FKeyEntry(int Number, Key Key, FKeySource Source, ICommand Command, string Label, string ToolTip)
{
    /// <summary>Tuşa bir kaynaktan komut atanmış mı.</summary>
    public bool Assigned => Source != default;
}
