// Stand-in for CommunityToolkit.Maui's Popup, the one type the client uses: that package is not
// served here.
namespace CommunityToolkit.Maui.Views;

/// <summary>
/// A view shown in place; Close hides it.
/// </summary>
public class Popup : ContentView
{
    public void Close() => IsVisible = false;
}
