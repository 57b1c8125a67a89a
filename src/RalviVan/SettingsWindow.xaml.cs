/*
 * Edits a copy of the player's settings; Save closes it with a true result, Cancel with false.
 */
using System.Windows;
using RalviVan.Core.Models;

namespace RalviVan;

public partial class SettingsWindow : Window
{
    public SettingsWindow(LauncherSettings settings)
    {
        InitializeComponent();
        DataContext = Settings = settings;
    }

    public LauncherSettings Settings { get; }

    private void OnSave(object sender, RoutedEventArgs e) => DialogResult = true;
}
