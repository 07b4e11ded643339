using MauiClient.Repositories;
using MauiClient.ViewModels;

namespace MauiClient.Views;

/// <summary>
/// The courses of the selected user as tiles; a tile opens the course's syllabus.
/// </summary>
public partial class CourseListPage : BasePage
{
    public CourseListPage(CourseListViewModel viewModel, DataRepository repo) : base(repo)
    {
        InitializeComponent();
        BindingContext = viewModel;

        FlowDirection = FlowDirection.RightToLeft;
    }
}
