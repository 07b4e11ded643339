using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Milavo.Offline.Shared.Communication.DTO;
using MauiClient.Repositories;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace MauiClient.ViewModels;

/// <summary>
/// The first page: loads the account of the stored token, or logs in with user name and password,
/// then lets the user pick who is learning.
/// </summary>
public partial class SecondPageViewModel : ViewModelBase<SecondPageViewModel>
{
    public SecondPageViewModel(ILogger<SecondPageViewModel> logger, DataRepository repo) : base(logger)
    {
        Repo = repo ?? throw new ArgumentNullException(nameof(repo));
        Repo.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(DataRepository.Account))
            {
                OnPropertyChanged(nameof(Users));
                OnPropertyChanged(nameof(NeedsLogin));
            }
        };
    }

    [ObservableProperty]
    private DataRepository _repo;

    [ObservableProperty]
    private string _username = "";

    [ObservableProperty]
    private string _password = "";

    /// <summary>
    /// True while the account is being loaded or logged in.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsLogin))]
    private bool _busy;

    /// <summary>
    /// Why there is no account: the server could not be reached or the login was refused.
    /// </summary>
    [ObservableProperty]
    private string? _error;

    public bool NeedsLogin => !Busy && Repo.Account == null;

    public ObservableCollection<UserDTO>? Users => Repo.Account?.Users;

    /// <summary>
    /// Loads the account of the stored token when none is loaded yet; without a token the login
    /// shows.
    /// </summary>
    public async Task OnAppearing()
    {
        if (Repo.Account != null) return;
        await Run(() => Repo.LoadAccount());
    }

    [RelayCommand]
    private async Task Login()
    {
        await Run(() => Repo.LoadAccount(Username, Password));
        if (Repo.Account == null && Error == null)
            Error = "שם המשתמש או הסיסמה שגויים";
    }

    /// <summary>
    /// The choice is stored on the account, where every other view model reads it.
    /// </summary>
    [RelayCommand]
    private async Task SelectUser(UserDTO user)
    {
        Repo.Account.SelectedUser = user;
        await Shell.Current.GoToAsync("//CourseList");
    }

    private async Task Run(Func<Task<AccountDTO?>> load)
    {
        Busy = true;
        Error = null;
        try
        {
            await load();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Could not reach the server.");
            Error = "אין חיבור לשרת";
        }
        Busy = false;
    }
}
