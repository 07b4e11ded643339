/*
 * Records that a user completed a unit, with the account, the course and the creation time, each
 * as a notifying property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Milavo.Offline.Shared.Communication.DTO;

public partial class CompletedUnitDTO : DTOBase
{
    [ObservableProperty]
    private int unitID;

    [ObservableProperty]
    private Guid userUID;

    [ObservableProperty]
    private Guid accountUID;

    [ObservableProperty]
    private int courseID;

    [ObservableProperty]
    private DateTime created;
}
