using MauiClient.Repositories;
using MauiClient.ViewModels;

namespace MauiClient.Views;

/// <summary>
/// The selected course's chapters and units, each unit showing whether it is completed or locked.
/// </summary>
public partial class CourseSyllabusPage : BasePage
{
    public CourseSyllabusPage(CourseSyllabusViewModel viewModel, DataRepository repo) : base(repo)
    {
        InitializeComponent();
        BindingContext = viewModel;

        FlowDirection = FlowDirection.RightToLeft;
    }

    /// <summary>
    /// Completion and locks are worked out again on each appearance.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((CourseSyllabusViewModel)BindingContext).Initialize();
    }
}
