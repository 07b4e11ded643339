using MauiClient;
using MauiClient.ViewModels;
using MauiDispatcher;
using Milavo.Offline.Shared.Communication;

// Does the platform's part, which MAUI has no platform for here, and no more: a dispatcher, the
// app, its window with a handler, and the Shell's first page, which appears and loads the account.
DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
var mauiApp = MauiProgram.CreateMauiApp();
var app = mauiApp.Services.GetRequiredService<IApplication>();
var window = (Window)app.CreateWindow(null);
window.Handler = new HeadlessWindowHandler(mauiApp.Services);
var shell = (Shell)window.Page!;
var page = ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
var vm = (SecondPageViewModel)page.BindingContext;

// Without a server the Client gives up after five tries, about five seconds.
for (int i = 0; i < 300 && vm.Busy; i++)
    await Task.Delay(100);

Console.WriteLine(vm.Repo.OnlineColorString);
if (vm.Error != null)
    Console.WriteLine($"Could not connect to the server at 127.0.0.1:{TenantTools.TenantPort}: {vm.Error}");
else if (vm.NeedsLogin)
    Console.WriteLine("No stored account: the page asks for a user name and password.");
else
{
    Console.WriteLine($"Account: {vm.Repo.Account!.Name}");
    foreach (var user in vm.Users!)
        Console.WriteLine($"  {user.FullName}");
}
