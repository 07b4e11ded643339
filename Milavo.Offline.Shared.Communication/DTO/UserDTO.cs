/*
 * Holds a user's profile as bindable properties, plus the user's courses in an observable
 * collection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;


namespace Milavo.Offline.Shared.Communication.DTO;

public partial class UserDTO : DTOBase
{
    [ObservableProperty]
    private Guid uid;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FullName))]
    private string firstName;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FullName))]
    private string lastName;

    [ObservableProperty]
    private bool isMale;

    [ObservableProperty]
    private string email;

    [ObservableProperty]
    private int mobile;

    [ObservableProperty]
    private UserType type;

    /// <summary>
    /// Recomputed on each read and notified by first or last name changes; a null part becomes
    /// empty, leaving a stray space.
    /// </summary>
    public string FullName => FirstName + " " + LastName;

    /// <summary>
    /// A plain auto-property, so replacing the collection raises no change notification.
    /// </summary>
    public ObservableCollection<CourseDTO> Courses { get; set; } = [];
}
