/*
 * Holds one taken exam for binding: its total duration, final and pass scores and creation time,
 * and the user, exam, unit, course and account it belongs to.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Milavo.Offline.Shared.Communication.DTO;

public partial class TakenExamDTO : DTOBase
{
    [ObservableProperty]
    private int id;

    [ObservableProperty]
    private int totalDuration;

    [ObservableProperty]
    private int finalScore;

    [ObservableProperty]
    private int passScore;

    [ObservableProperty]
    private DateTime created;

    [ObservableProperty]
    private Guid userUID;

    [ObservableProperty]
    private int examID;

    [ObservableProperty]
    private int unitID;

    [ObservableProperty]
    private int courseID;

    [ObservableProperty]
    private Guid accountUID;
}
