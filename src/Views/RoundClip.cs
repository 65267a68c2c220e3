/*
 * Clips an element to the rounded inner edge of the Border that directly contains it, switched on
 * by the attached On property. Turning it on hooks SizeChanged, Loaded and Unloaded. Loading binds
 * the private Radius property to the parent Border's CornerRadius. Size or radius changes then
 * rebuild the clip in Update, while unloading drops the binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ObnoTra.Views;

/// <summary>
/// Clips an element to the rounded corners
/// of its parent Border.
/// </summary>
public static class RoundClip
{
    public static readonly DependencyProperty OnProperty = DependencyProperty.RegisterAttached("On", typeof(bool),
        typeof(RoundClip), new PropertyMetadata(false, OnChanged));

    /// <summary>
    /// Private target for a one-way binding to the parent Border's CornerRadius, so a radius change
    /// on the border reaches Update through OnRadiusChanged.
    /// </summary>
    static readonly DependencyProperty RadiusProperty = DependencyProperty.RegisterAttached("Radius",
        typeof(CornerRadius), typeof(RoundClip), new PropertyMetadata(default(CornerRadius), OnRadiusChanged));

    /// <summary>
    /// Counts every Update call, including the ones that return early.
    /// </summary>
    internal static int Updates;

    public static bool GetOn(DependencyObject o) => (bool)o.GetValue(OnProperty);
    public static void SetOn(DependencyObject o, bool v) => o.SetValue(OnProperty, v);

    static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe)
            return;
        // Handlers are removed first so that setting On to true twice does not subscribe them
        // twice.
        fe.SizeChanged -= OnSize;
        fe.Loaded -= OnLoaded;
        fe.Unloaded -= OnUnloaded;
        if (e.NewValue is true)
        {
            fe.SizeChanged += OnSize;
            fe.Loaded += OnLoaded;
            fe.Unloaded += OnUnloaded;
            // An element that is already loaded gets no further Loaded event, so it is bound here
            // straight away.
            if (fe.IsLoaded)
                Bind(fe);
        }
        else
        {
            Unbind(fe);
            // Turning the property off clears the binding and any clip already applied.
            fe.Clip = null;
        }
    }

    static void OnSize(object s, SizeChangedEventArgs e) => Update((FrameworkElement)s);
    static void OnLoaded(object s, RoutedEventArgs e)
    {
        // Acts only when the event was raised for this element itself, not for some other source.
        if (ReferenceEquals(e.OriginalSource, s))
            Bind((FrameworkElement)s);
    }

    static void OnUnloaded(object s, RoutedEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, s))
            Unbind((FrameworkElement)s);
    }

    // Clip to the border's curve minus its stroke inset.
    static void Bind(FrameworkElement fe)
    {
        // Without a Border parent no binding is made, and Update leaves the current clip as it is.
        if (fe.Parent is Border border)
            fe.SetBinding(RadiusProperty, new Binding("CornerRadius") { Source = border, Mode = BindingMode.OneWay });
        Update(fe);
    }

    static void Unbind(FrameworkElement fe) => BindingOperations.ClearBinding(fe, RadiusProperty);
    static void OnRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => Update((FrameworkElement)d);

    static void Update(FrameworkElement fe)
    {
        Updates++;
        if (fe.Parent is not Border border || fe.ActualWidth <= 0 || fe.ActualHeight <= 0)
            return;
        // Only the top-left corner and left thickness are used, for all four corners: CornerRadius
        // 8 with thickness 1 gives r = 7, while 2 with 3 gives max(0, -1) = 0.
        var r = Math.Max(0, border.CornerRadius.TopLeft - border.BorderThickness.Left);
        if (r <= 0)
        {
            fe.Clip = null;
            return;
        }

        var clip = new RectangleGeometry(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight), r, r);
        // Freezing makes the geometry unmodifiable; a new one is built on every change instead.
        clip.Freeze();
        fe.Clip = clip;
    }
}
