/*
 * Starts the program: removes the leftovers of an update installed on the last run, then opens
 * the main window. The brushes the views look up by key live in App.xaml.
 */
using System.Windows;
using KitConverter.Services;

namespace KitConverter;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AtualizacaoService.LimparSobras();
        new MainWindow().Show();
    }
}
