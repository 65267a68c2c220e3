using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObnoTra.Views;

/// <summary>
/// Tüm <see cref="MessageBox"/> çağrılarının yerini tutan, tamamen temalı mesaj penceresi.
/// Düğme, ses ve pano kuralları için bkz. <c>GalnozoMessageModel</c>.
/// </summary>
public static class GalnozoMessage
{
    #region Yeniden girme

    // Temalı bir mesaj açıkken aynı iş parçacığında gelen ikinci mesaj sistem kutusuyla gösterilir.
    [ThreadStatic]
    private static bool _showing;

    // Son temalı pencere bir düğmeyle yanıtlanmadan mı kapandı?
    [ThreadStatic]
    private static bool _lastUnanswered;

    // Temalı pencere gösterildikten sonra fırlayan istisnaları işaretleyen Data anahtarı.
    // Yalnızca <see cref="Present"/> okur.
    private const string ShownKey = "GalnozoMessage.Shown";

    #endregion

    #region Yardımcı

    /// <summary>
    /// Son temalı pencere bir düğmeyle yanıtlanmadan mı kapatıldı?
    /// </summary>
    internal static bool LastClosedUnanswered => _lastUnanswered;

    #endregion

    #region Show

    /// <inheritdoc cref="Show(string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
    public static MessageBoxResult Show(string messageBoxText) => Show(messageBoxText, "");

    /// <inheritdoc cref="Show(string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
    public static MessageBoxResult Show(string messageBoxText, string caption)
        => Show(messageBoxText, caption, MessageBoxButton.OK);

    /// <inheritdoc cref="Show(string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        => Show(messageBoxText, caption, button, MessageBoxImage.None);

    /// <inheritdoc cref="Show(string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
    public static MessageBoxResult Show(string messageBoxText, string caption,
        MessageBoxButton button, MessageBoxImage icon)
        => Show(messageBoxText, caption, button, icon, MessageBoxResult.None);

    /// <summary>
    /// Temalı bir <see cref="GalnozoMessageWindow"/> gösterir; tema veya arayüz iş parçacığı
    /// kullanılamıyorsa sistem mesaj kutusuna düşer.
    /// </summary>
    public static MessageBoxResult Show(string messageBoxText, string caption,
        MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        => Present(new Request(null, messageBoxText ?? "", caption ?? "", button, icon, defaultResult));

    /// <inheritdoc cref="Show(Window, string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
    public static MessageBoxResult Show(Window? owner, string messageBoxText)
        => Show(owner, messageBoxText, "");

    /// <inheritdoc cref="Show(Window, string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption)
        => Show(owner, messageBoxText, caption, MessageBoxButton.OK);

    /// <inheritdoc cref="Show(Window, string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption,
        MessageBoxButton button)
        => Show(owner, messageBoxText, caption, button, MessageBoxImage.None);

    /// <inheritdoc cref="Show(Window, string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption,
        MessageBoxButton button, MessageBoxImage icon)
        => Show(owner, messageBoxText, caption, button, icon, MessageBoxResult.None);

    /// <inheritdoc cref="Show(string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption,
        MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        => Present(new Request(owner, messageBoxText ?? "", caption ?? "", button,
            icon, defaultResult));

    /// <summary>Tek bir mesaj isteğinin parametreleri.</summary>
    internal sealed record Request(Window? Owner, string Text, string Caption,
        MessageBoxButton Buttons, MessageBoxImage Icon, MessageBoxResult DefaultResult);

    private static MessageBoxResult Present(Request request) =>
        Present(request, ShowThemed, ShowSystem);

    internal static MessageBoxResult Present(Request request,
        Func<Request, MessageBoxResult> themed, Func<Request, MessageBoxResult> system)
        => Present(request, themed, system, Application.Current);

    internal static MessageBoxResult Present(Request request,
        Func<Request, MessageBoxResult> themed, Func<Request, MessageBoxResult> system, Application? app)
    {
        // This flag is per thread. Clearing the caller's copy means a system-box fallback or a
        // failure never reports the message as unanswered.
        _lastUnanswered = false;

        // Exceptions marked by ShowThemed pass the filter and reach the caller. Only failures that
        // happen before the window appeared are retried with the system box, so one message is
        // never shown twice.
        try
        {
            if (app is not null && DispatcherReady(app.Dispatcher))
                return app.Dispatcher.CheckAccess()
                    ? Denetle()
                    : app.Dispatcher.Invoke(Denetle);
            // Uygulama yoksa ya da dağıtıcısı kapanıyorsa sistem kutusu gösterilir.
            else return system(request);
        }
        catch (Exception ex) when (!ShownBeforeFailure(ex))
        {
            // Temalı pencere hiç gösterilmeden oluşan hatada mesaj sistem kutusuyla gösterilir.
            return system(request);
        }

        MessageBoxResult Denetle()
        {
            // When reached through Invoke, this runs on the dispatcher thread, which has its own
            // copy of both thread-static fields, so the flag is cleared again here.
            _lastUnanswered = false;
            // Checked again on the dispatcher thread because shutdown may have started after the
            // first check, and _showing only applies to the thread that shows dialogs. A second
            // call made while a themed dialog's ShowDialog loop is running arrives here with
            // _showing set.
            if (app is null || !DispatcherReady(app.Dispatcher) || _showing || !HasTheme(app))
                return system(request);

            _showing = true;
            try
            {
                return themed(request);
            }
            finally
            {
                // Reset in finally so that a throwing dialog does not send every later message on
                // this thread to the system box.
                _showing = false;
            }
        }
    }

    /// <summary>
    /// İstisna temalı pencere gösterildikten <em>sonra mı</em> fırlatıldı? İstisnanın kendisine
    /// veya iç istisnasına konan işarete bakılır.
    /// </summary>
    private static bool ShownBeforeFailure(Exception ex) =>
        ex.Data.Contains(ShownKey) ||
        ex.InnerException?.Data.Contains(ShownKey) == true;

    /// <summary>
    /// Either flag being set sends the request to the system box instead of the dispatcher.
    /// </summary>
    internal static bool DispatcherReady(Dispatcher dispatcher) =>
        !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished;

    // Temalı pencerenin ihtiyaç duyduğu stil ve fırçalar uygulama kaynaklarında bulunuyor mu?
    internal static bool HasTheme(Application app) =>
        app.TryFindResource("PrimaryButton") is Style &&
        app.TryFindResource("SecondaryButton") is Style &&
        new[] { "ApplicationBackgroundBrush", "TextFillColorPrimaryBrush", "FocusRingBrush", "InfoBrush",
                "WarningBrush", "DangerBrush" }.All(cache => app.TryFindResource(cache) is Brush);

    internal static MessageBoxResult ShowThemed(Request r)
    {
        var app = Application.Current;
        // Without an application the mode reads as OnExplicitShutdown, so exempted stays false and
        // nothing is restored later.
        var mod = app?.ShutdownMode ?? ShutdownMode.OnExplicitShutdown;
        // Hiç pencere yokken mesaj penceresinin kapanması uygulamayı kapatmasın.
        var exempted = app is not null && mod != ShutdownMode.OnExplicitShutdown && app.Windows.Count == 0;

        // The count is taken before CreateWindow. With zero windows the message window would be
        // the application's only window, and under OnLastWindowClose closing it would end the
        // application.
        if (exempted)
            app!.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            var window = CreateWindow(r);

            // Pencerenin gerçekten açılıp açılmadığı izlenir.
            var shown = false;
            // SourceInitialized fires once the window handle exists. If ShowDialog returns without
            // it, shown stays false.
            window.SourceInitialized += (_, _) => shown = true;

            try
            {
                window.ShowDialog();

                // Thrown without the mark, so Present's filter lets the message fall back to the
                // system box.
                if (!shown)
                    throw new InvalidOperationException("Temalı ileti gösterilemedi (uygulama kapanıyor).");

                // Set on the thread that showed the dialog.
                _lastUnanswered = !window.Answered;
                return window.Result;
            }
            catch (Exception ex) when (shown)
            {
                // Pencere gösterildikten sonraki hatalar işaretlenir; mesaj ikinci kez gösterilmez.
                try
                {
                    ex.Data[ShownKey] = true;
                }
                catch
                {
                    // İşaret konamazsa istisna olduğu gibi yayılır.
                }
                // Rethrown with throw so the original stack trace is kept.
                throw;
            }
            finally
            {
                window.ForceClose();
            }
        }
        finally
        {
            // Geçici olarak değiştirilen kapanma modu, hâlâ bizim bıraktığımız değerdeyse geri yüklenir.
            if (exempted && app!.ShutdownMode == ShutdownMode.OnExplicitShutdown)
                try
                {
                    app.ShutdownMode = mod;
                }
                catch (InvalidOperationException)
                {
                    // Mod geri yüklenemezse yok sayılır.
                }
        }
    }

    internal static GalnozoMessageWindow CreateWindow(Request r)
    {
        GalnozoMessageWindow window = new(r.Text, r.Caption, r.Buttons, r.Icon, r.DefaultResult);

        try
        {
            // Tercih sırası: çağıranın owner'ı → etkin pencere → ana pencere.
            var owner = r.Owner ??
                Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ??
                Application.Current.MainWindow;

            // Owner yalnızca görünürse ve aynı dağıtıcıya aitse atanır.
            if (owner is not null && owner.IsVisible && owner.Dispatcher == window.Dispatcher)
            {
                // Assigning an owner that belongs to another dispatcher would throw. A hidden
                // owner is skipped as well.
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // Without an owner, the dialog gets its own taskbar button.
                window.ShowInTaskbar = true;
                window.ContentRendered += (_, _) =>
                {
                    // Sahipsiz mesaj penceresi diğer pencerelerin önüne getirilir.
                    window.Topmost = true;
                    // Setting Topmost and clearing it right away raises the window above others
                    // without keeping it on top.
                    window.Topmost = false;
                    window.Activate();
                };
            }
            return window;
        }
        catch
        {
            // Yarım kalan pencereyi kapat.
            window.Close();
            throw;
        }
    }

    private static MessageBoxResult ShowSystem(Request r)
    {
        // The owned box is tried only on the owner's own thread and before its dispatcher starts
        // shutting down.
        if (r.Owner is not null && r.Owner.Dispatcher.CheckAccess() &&
            !r.Owner.Dispatcher.HasShutdownStarted)
            try
            {
                return MessageBox.Show(r.Owner, r.Text, r.Caption, r.Buttons, r.Icon, r.DefaultResult);
            }
            catch
            {
                // Sahipli gösterim başarısız olursa sahipsiz kutuya düşülür.
            }

        return MessageBox.Show(r.Text, r.Caption, r.Buttons, r.Icon, r.DefaultResult);
    }

    #endregion
}
