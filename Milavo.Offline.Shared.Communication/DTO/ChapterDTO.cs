/*
 * Holds a course chapter for binding: its course id, an optional sort position, and its units in
 * an observable collection that starts empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace Milavo.Offline.Shared.Communication.DTO;

public partial class ChapterDTO : DTOBase
{
    [ObservableProperty]
    private int id;

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private int courseId;

    [ObservableProperty]
    private int? sortID;

    [ObservableProperty]
    private ObservableCollection<UnitDTO> units = [];
}
