using MauiClient.Repositories;
using MauiClient.ViewModels;

namespace MauiClient.Views;

/// <summary>
/// The selected unit; a unit with an exam shows the exam, question by question, then its results.
/// </summary>
public partial class CoursePage : BasePage
{
    public CoursePage(ExamViewModel viewModel, DataRepository repo) : base(repo)
    {
        InitializeComponent();
        BindingContext = viewModel;

        FlowDirection = FlowDirection.RightToLeft;
    }

    /// <summary>
    /// Each appearance starts the unit's exam afresh; a unit without one shows no exam.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        ExamArea.IsVisible = Repo.Account?.SelectedUnit?.Exam != null;
        if (ExamArea.IsVisible)
            ((ExamViewModel)BindingContext).InitializeExam();
    }
}
