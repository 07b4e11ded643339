/*
 * Exposes the current account's course list to the UI and navigates to the syllabus when a course
 * is picked. The constructor subscribes to change events on the repository, its account, the
 * account's course collection and the selected user's course collection. Each handler re-raises
 * notifications for the derived properties so bindings re-read them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;
using MauiClient.Repositories;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Application = Microsoft.Maui.Controls.Application;
using System;


namespace MauiClient.ViewModels;

public partial class CourseListViewModel : ViewModelBase<CourseListViewModel>
{
    
    public CourseListViewModel(ILogger<CourseListViewModel> logger, DataRepository repo)
    {
        Repo = repo ?? throw new ArgumentNullException(nameof(repo));
        // Returning here skips every subscription, including the one on Repo, so with no Account
        // at construction the derived properties never get refreshed by events.
        if (Repo.Account == null) return; // handy for design-time
                                          
        Repo.PropertyChanged += (s, e) =>
        {
            OnPropertyChanged(nameof(Repo));
            OnPropertyChanged(nameof(User));
            OnPropertyChanged(nameof(Courses));
            OnPropertyChanged(nameof(NoCourses));
        };
        Repo.Account.PropertyChanged += (s, e) =>
        {
            OnPropertyChanged(nameof(Repo));
            OnPropertyChanged(nameof(User));
            OnPropertyChanged(nameof(Courses));
            OnPropertyChanged(nameof(NoCourses));
        };
        if (Repo.Account.Courses != null)
        { 
        Repo.Account.Courses.CollectionChanged += (s, e) =>
        {
            OnPropertyChanged(nameof(Repo));
            OnPropertyChanged(nameof(User));
            OnPropertyChanged(nameof(Courses));
            OnPropertyChanged(nameof(NoCourses));
        };

        }
        // Only the user selected at construction time has its course collection watched by this
        // handler.
        if (Repo.Account.SelectedUser != null)
        {
            Repo.Account.SelectedUser.Courses.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(Repo));
                OnPropertyChanged(nameof(User));
                OnPropertyChanged(nameof(Courses));
                OnPropertyChanged(nameof(NoCourses));
            };

        }
    }

    public string Hero => TenantTools.DefaultHero;

    public bool ShowHeroText => TenantTools.TenantID == 1;


    [ObservableProperty]
    private DataRepository _repo;


    /// <summary>
    /// Stores the course on the shared account before navigating, so the syllabus page reads it
    /// from there; a null course is stored as is.
    /// </summary>
    [RelayCommand]
    private async Task CourseSelect(CourseDTO? selectedCourse)
    {

        if (Repo.Account != null)
            Repo.Account.SelectedCourse = selectedCourse;
        await Shell.Current.GoToAsync("//CourseSyllabus");

    }
        

    public UserDTO? User => Repo.Account?.SelectedUser;
    /// <summary>
    /// A selected non-student user (for example a teacher) shows their own courses; a student or no
    /// selected user shows the account's courses.
    /// </summary>
    public ObservableCollection<CourseDTO>? Courses => User != null && User.Type != UserType.Student ? Repo.Account?.SelectedUser?.Courses: Repo.Account?.Courses;

    /// <summary>
    /// True when Courses is null or has zero items.
    /// </summary>
    public bool NoCourses => (Courses?.Count ?? 0) == 0;
}
