/*
 * Lists App.Tasks.Tasks in a grid through an observable copy. Add and Delete change the shared
 * list and the copy together, then persist with SaveOrWarn. Edit passes the selected task to
 * TaskEditWindow, saves and refreshes the grid. Run now hands the task to the owning MainWindow
 * and closes this window.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>Zamanlanmış görevler penceresi: görev listesi.</summary>
public partial class ScheduledTasksWindow : Window
{
    /// <summary>
    /// Grid mirror of App.Tasks.Tasks; Add and Delete keep the two in step by hand.
    /// </summary>
    readonly ObservableCollection<ScheduledTask> _tasks = new();

    public ScheduledTasksWindow()
    {
        InitializeComponent();
        L10n.Apply(this);
        foreach (var t in App.Tasks.Tasks)
            _tasks.Add(t);
        Grid.ItemsSource = _tasks;
    }

    void Add_Click(object sender, RoutedEventArgs e)
    {
        // Passing null opens the editor for a new task; Result is read only after the dialog
        // returns true.
        var w = new TaskEditWindow(null) { Owner = this };
        if (w.ShowDialog() != true)
            return;
        App.Tasks.Tasks.Add(w.Result);
        _tasks.Add(w.Result);
        App.Tasks.SaveOrWarn(this);
    }

    void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not ScheduledTask t)
            return;
        var w = new TaskEditWindow(t) { Owner = this };
        if (w.ShowDialog() != true)
            return;
        // Result is not used here; the grid still holds the same task object, so its rows are
        // refreshed instead of an item being replaced.
        App.Tasks.SaveOrWarn(this);
        Grid.Items.Refresh();
    }

    void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not ScheduledTask t)
            return;
        if (GalnozoMessage.Show(this, string.Format(L10n.T("\"{0}\" görevi silinsin mi?"), t.Name),
            L10n.T("Sil"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        App.Tasks.Tasks.Remove(t);
        _tasks.Remove(t);
        App.Tasks.SaveOrWarn(this);
    }

    void RunNow_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not ScheduledTask t)
            return;
        // When the owner is not a MainWindow, the task is not run, but the window still closes.
        if (Owner is MainWindow main)
            main.RunTaskNow(t);
        Close();
    }
}
