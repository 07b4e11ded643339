/*
 * Presents the selected course's chapters and units and computes each unit's completion and lock
 * state for the current user. Everything derives from Repo.Account.SelectedCourse. Change events
 * from the repository, the account and the global completed-units list all call
 * RefreshCompletionAndLocks, which walks units in sort order and writes Completed and Locked onto
 * them. Tapping an unlocked unit records it as selected and opens the course page.
 */
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;
using MauiClient.Repositories;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MauiClient.ViewModels;

public partial class CourseSyllabusViewModel : ViewModelBase<CourseSyllabusViewModel>
{
    [ObservableProperty] private DataRepository _repo;

    public CourseSyllabusViewModel(ILogger<CourseSyllabusViewModel> logger, DataRepository repo)
    {
        Repo = repo ?? throw new ArgumentNullException(nameof(repo));

        Repo.PropertyChanged += (s, e) =>
        {
            OnPropertyChanged(nameof(Course));
            OnPropertyChanged(nameof(CourseName));
            OnPropertyChanged(nameof(CourseDescription));
            OnPropertyChanged(nameof(Chapters));
            OnPropertyChanged(nameof(CourseGender));
            OnPropertyChanged(nameof(Background));

            RefreshCompletionAndLocks();
        };

        if (Repo.Account != null)
        {
            Repo.Account.PropertyChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(Course));
                OnPropertyChanged(nameof(CourseName));
                OnPropertyChanged(nameof(CourseDescription));
                OnPropertyChanged(nameof(Chapters));
                OnPropertyChanged(nameof(CourseGender));
                OnPropertyChanged(nameof(Background));

                RefreshCompletionAndLocks();
            };
        }

        // Completed units arrive separately/later — recompute when CompletedUnits changes
        Client.CompletedUnits.CollectionChanged += (s, e) => RefreshCompletionAndLocks();
        // Computes once at construction, since the events above fire only on later changes.
        RefreshCompletionAndLocks();
    }


    public CourseDTO? Course => Repo.Account?.SelectedCourse;
    public string CourseName => Course?.Name ?? "";
    public string CourseDescription => Course?.Description ?? "";
    public ObservableCollection<ChapterDTO>? Chapters => Course?.Chapters;
    public string Background => Course?.LocalBackground ?? TenantTools.DefaultHero;
    /// <summary>
    /// Gender codes 1, 2 and 3 map to fixed Hebrew labels; any other value or a null course gets
    /// the unknown label.
    /// </summary>
    public string CourseGender => Course?.Gender switch
    {
        1 => "בנים",
        2 => "בנות",
        3 => "בנים ובנות",
        _ => "לא ידוע"
    };

    [RelayCommand]
    private async Task BackTapped()
    {
        // A fresh Guid in the query makes each navigation URI distinct.
        await Shell.Current.GoToAsync($"//CourseList?ref={Guid.NewGuid()}", true);
    }

    [RelayCommand]
    private async Task UnitTapped(UnitDTO unit)
    {
        if (unit == null) return;

        if (unit.Locked)
        {
            await Application.Current.MainPage.DisplayAlert("נעול", "יש להשלים את היחידה הקודמת לפני גישה ליחידה זו", "אישור", FlowDirection.RightToLeft);
            return;
        }
        // Assumes Account and SelectedCourse are set, which holds when the syllabus was reached
        // through course selection.
        Repo.Account.SelectedUnit = unit;
        // Clears Selected on every other unit across all chapters, so exactly the tapped unit
        // stays marked.
        foreach (var u in Repo.Account.SelectedCourse.Chapters.SelectMany(c => c.Units))
        { 
            u.Selected = u == unit;
        }
        await Shell.Current.GoToAsync("//Course", true);
     }
    /// <summary>
    /// Lets a page force a recompute, for example after returning from a unit.
    /// </summary>
    public void Initialize() => RefreshCompletionAndLocks();
    /// <summary>
    /// Flattens chapters then units, each ordered by SortID, with a null SortID sorting last via
    /// int.MaxValue. Null Units counts as empty, and a missing course or chapter list gives an
    /// empty list.
    /// </summary>
    private List<UnitDTO> AllUnits() =>
    Course?.Chapters?
        .OrderBy(c => c.SortID ?? int.MaxValue)
        .SelectMany(c => (c.Units ?? new ObservableCollection<UnitDTO>())
        .OrderBy(u => u.SortID ?? int.MaxValue)
        ).ToList() ?? new List<UnitDTO>();

    private bool IsLinear => Course?.IsLinear == true;

    private void RefreshCompletionAndLocks()
    {
        if (Course?.Chapters == null) return;

        // Build a fast lookup set from the global completed list
        var units = AllUnits();
        if (units.Count == 0) return;

        // Keeps only completions for the selected user's Uid; with no user selected, only entries
        // with Guid.Empty match.
        var completedSet = new HashSet<int>(
            Client.CompletedUnits
                .Where(c => c.UserUID == (Repo.Account?.SelectedUser?.Uid ?? Guid.Empty))
                .Select(c => c.UnitID));

        // Mark completion and (optionally) lock by sequence (linear only)
        bool prevCompleted = true; // first unit is always unlocked
        foreach (var u in units)
        {
            u.Completed = completedSet.Contains(u.Id);

            // In a linear course, with units A done, B not done and C: A is unlocked, B is
            // unlocked because A is done, and C is locked. Once prevCompleted turns false it stays
            // false, so every later unit locks.
            if (IsLinear)
            {
                u.Locked = !prevCompleted;
                prevCompleted = prevCompleted && u.Completed;
            }
            else
            {
                u.Locked = false; // הכל פתוח בקורס לא-ליניארי
            }
        }

        // Make Chapters raise PropertyChanged so UI updates
        OnPropertyChanged(nameof(Chapters));
    }
}
