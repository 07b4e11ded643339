/*
 * Holds an account for views to bind to: its uid, type and name, its users and courses in
 * observable collections that start empty, and the client's selected user, course and unit. The
 * toolkit generates a change-notifying property from each marked field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace Milavo.Offline.Shared.Communication.DTO;

public partial class AccountDTO : DTOBase
{
    [ObservableProperty]
    private Guid uid;

    [ObservableProperty]
    private int type;

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private ObservableCollection<UserDTO> users = [];

    [ObservableProperty]
    private ObservableCollection<CourseDTO> courses = [];

    /// <summary>
    /// The client's own choices; the server never sends them.
    /// </summary>
    [ObservableProperty]
    private UserDTO? selectedUser;

    [ObservableProperty]
    private CourseDTO? selectedCourse;

    [ObservableProperty]
    private UnitDTO? selectedUnit;
}
