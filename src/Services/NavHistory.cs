namespace ObnoTra.Services;

/// <summary>
/// Geri/İleri için YALNIZ bellekte tutulan, ziyaret sırasına göre yol geçmişi.
/// Kalıcı veri değildir; uygulama kapanınca kaybolur.
/// </summary>
public sealed class NavHistory
{
    public const int MaxEntries = 200;
    private readonly List<string> _items = [];
    private int _index = -1;
    private bool _navigating;

    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index >= 0 && _index < _items.Count - 1;
    public string? Current => _index is >= 0 && _index < _items.Count ? _items[_index] : null;
    public int Count => _items.Count;

    /// <summary>
    /// Yeni bir yol ziyaret edildi. İleri yığını temizlenir; son girdiyle aynıysa eklenmez.
    /// Harici olarak <see cref="Suppress"/> altındaysa hiçbir şey yapmaz.
    /// </summary>
    public void Push(string path)
    {
        // Pushes inside a Suppress scope are ignored, so landing on a Back/Forward target does not
        // cut off the forward entries.
        if (_navigating || string.IsNullOrWhiteSpace(path)) return;
        if (string.Equals(Current, path, StringComparison.Ordinal)) return;
        // Visiting a new path after going back drops everything ahead. Example: [A,B,C] at B, then
        // Push D gives [A,B,D].
        if (_index < _items.Count - 1) _items.RemoveRange(_index + 1, _items.Count - _index - 1);
        _items.Add(path);
        // When over the cap, the oldest entry is dropped. _index is reset to the last entry right
        // after, so it stays in range.
        if (_items.Count > MaxEntries) _items.RemoveAt(0);
        _index = _items.Count - 1;
    }

    public string? Back()
    {
        if (!CanGoBack) return null;
        _index--;
        return _items[_index];
    }

    public string? Forward()
    {
        if (!CanGoForward) return null;
        _index++;
        return _items[_index];
    }

    /// <summary>Geri/ileri gezinmesi sırasında geçmişe yeniden yazılmasın diye "using" ile sarılır.</summary>
    public IDisposable Suppress() => new Scope(this);

    public void Clear()
    {
        _items.Clear();
        _index = -1;
    }

    /// <summary>Geri menüsünde listelenecek, en yakından başlayan önceki yolların geçici görünümü.</summary>
    public IReadOnlyList<string> BackList(int max = 10)
    {
        var list = new List<string>();
        // Entries are listed nearest first, walking backwards from the current one.
        for (var i = _index - 1; i >= 0 && list.Count < max; i--) list.Add(_items[i]);
        return list;
    }

    public IReadOnlyList<string> ForwardList(int max = 10)
    {
        var list = new List<string>();
        for (var i = _index + 1; i < _items.Count && list.Count < max; i++) list.Add(_items[i]);
        return list;
    }

    private sealed class Scope : IDisposable

    {
        private readonly NavHistory _h;

        public Scope(NavHistory h)
        {
            _h = h;
            // This is a single flag, not a counter. Disposing a nested scope also ends suppression
            // for the outer one.
            _h._navigating = true;
        }

        public void Dispose() => _h._navigating = false;
    }
}
