// Stand-in for ICSharpCode.AvalonEdit.Rendering.TextView: the text box draws itself.
using System.Windows;

namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class TextView
{
    private readonly UIElement _area;
    internal TextView(UIElement area) => _area = area;

    public void Redraw() => _area.InvalidateVisual();
}
