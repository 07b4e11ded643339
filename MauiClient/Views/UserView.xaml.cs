/*
 * Content view that switches to right-to-left flow after loading its XAML.
 */
namespace MauiClient.Views;

public partial class UserView : ContentView
{
    public UserView()
	{
		InitializeComponent();

        FlowDirection = FlowDirection.RightToLeft;
    }
}
