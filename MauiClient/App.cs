namespace MauiClient;

public class App : Application
{
    /// <summary>
    /// The app's one window holds the Shell, which opens on SecondPage.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState) => new Window(new AppShell());
}
