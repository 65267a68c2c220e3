/*
 * Shows a modal prompt that returns either typed text or a hidden password, or null when the
 * dialog is not confirmed. The constructor chooses which of two input controls is visible and sets
 * up focus and selection for when the window loads. Ask reads Value straight from the closed
 * dialog. AskPassword and AskAuth instead go through the replaceable Show delegate and then
 * Complete, which empties the password box after the value has been read.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;

namespace ObnoTra.Views;

public partial class InputDialog : Window
{
    /// <summary>
    /// Reads from whichever of the two controls the constructor made visible.
    /// </summary>
    public string Value => IsPassword ? PassInput.Password : Input.Text;
    public bool IsPassword { get; }

    public InputDialog(Window? owner, string title, string prompt, string initial = "", bool password = false, string? selectPart = null)
    {
        InitializeComponent();
        L10n.Apply(this);
        Owner = owner;
        Title = title;
        Prompt.Text = prompt;
        IsPassword = password;
        if (password)
        {
            Input.Visibility = Visibility.Collapsed;
            PassInput.Visibility = Visibility.Visible;
            Loaded += (_, _) => PassInput.Focus();
        }
        else
        {
            Input.Text = initial;
            Loaded += (_, _) =>
            {
                Input.Focus();
                // A prefix is preselected only when initial really starts with it; for example,
                // initial "notes.txt" with selectPart "notes" selects the first five characters,
                // and any other case selects the whole text.
                if (selectPart != null && initial.StartsWith(selectPart))
                    Input.Select(0, selectPart.Length);
                else Input.SelectAll();
            };
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    public static string? Ask(Window? owner, string title, string prompt, string initial = "", string? selectPart = null)
    {
        var d = new InputDialog(owner, title, prompt, initial, false, selectPart);
        return d.ShowDialog() == true ? d.Value : null;
    }

    public static string? AskPassword(Window? owner, string title, string prompt)
    {
        var d = new InputDialog(owner, title, prompt, password: true);
        return d.Complete(Show(d));
    }

    /// <summary>
    /// Settable so code in the same assembly can replace the modal call; by default it just runs
    /// ShowDialog.
    /// </summary>
    internal static Func<InputDialog, bool?> Show { get; set; } = d => d.ShowDialog();

    internal string? Complete(bool? dialogResult)
    {
        // The finally empties the password box on every path, including cancel and an exception
        // from TakeValue.
        try
        { return dialogResult == true ? TakeValue() : null; }
        finally
        {
            if (IsPassword) PassInput.Clear();
        }
    }

    public static string? AskAuth(Window? owner, Services.Remote.AuthPrompt.Request r)
    {
        // Instruction and its dash separator are added only when non-empty, and an empty server
        // prompt is shown as "?".
        var head = string.Format(L10n.T("{0} ek doğrulama istiyor (ör. doğrulayıcı uygulamadaki kod). Kod kaydedilmez."), r.Site)
                   + Environment.NewLine + Environment.NewLine + L10n.T("Sunucunun iletisi:") + " "
                   + (r.Instruction.Length > 0 ? r.Instruction + " — " : "") + (r.Prompt.Length > 0 ? r.Prompt : "?");
        // When the request's Echo flag is false, the answer is typed into the password box and
        // cleared after reading.
        var d = new InputDialog(owner, L10n.T("Ek doğrulama"), head, password: !r.Echo);
        return d.Complete(Show(d));
    }

    /// Extracts the typed value and wipes the password box.
    internal string TakeValue()
    {
        var v = Value;
        if (IsPassword)
            PassInput.Clear()  ;
        return v;
    }
}
