namespace MauiClient;

/// <summary>
/// The routes the app navigates to; the first, SecondPage, shows at start.
/// </summary>
public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
