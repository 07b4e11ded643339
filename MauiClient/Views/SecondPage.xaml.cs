/*
 * Hosts SecondPageViewModel as the binding context and passes the repository to the base page.
 * Each time the page appears, it forwards the call to the view model after the base handling runs.
 */
using MauiClient.Repositories;
using MauiClient.ViewModels;

namespace MauiClient.Views;

public partial class SecondPage : BasePage
{
    public SecondPage(SecondPageViewModel viewModel, DataRepository repo):base(repo)
    {
        InitializeComponent();
        BindingContext = viewModel;

        FlowDirection = FlowDirection.RightToLeft;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((SecondPageViewModel)BindingContext).OnAppearing();
    }
}
