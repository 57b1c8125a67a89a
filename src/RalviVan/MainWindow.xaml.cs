/*
 * The main window; everything it shows is bound to MainViewModel.
 */
using System.Windows;

namespace RalviVan;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
