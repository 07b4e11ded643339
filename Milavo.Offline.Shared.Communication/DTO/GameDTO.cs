/*
 * Ties a game, by uid and path, to its unit, for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Milavo.Offline.Shared.Communication.DTO;

public partial class GameDTO : DTOBase
{
    [ObservableProperty]
    private Guid uid;

    [ObservableProperty]
    private string path;

    [ObservableProperty]
    private int unitId;
}
