using System.Windows;

namespace ObnoTra;

/// <summary>The WPF part of App (Windows target only); the static state is in App.cs.</summary>
public partial class App : Application
{
}
