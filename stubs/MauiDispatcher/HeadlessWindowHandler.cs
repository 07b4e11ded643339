// Stands in for the platform's window handler: there is no platform window to make, so it only
// carries the MauiContext from which the Shell makes its pages.
using Microsoft.Maui.Handlers;

namespace MauiDispatcher;

public class HeadlessWindowHandler : WindowHandler
{
    public HeadlessWindowHandler(IServiceProvider services)
    {
        SetMauiContext(new MauiContext(services));
    }

    protected override object CreatePlatformElement() => new object();
}
