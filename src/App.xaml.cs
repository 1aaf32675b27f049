using System.Windows;
using MemoTree.Services;
using MemoTree.Views;

namespace MemoTree
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ThemeService.Apply(AppSettings.Current.Theme);
            new MainWindow().Show();
        }
    }
}
