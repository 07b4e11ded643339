/*
 * Carries an exam's settings as toolkit-generated bindable properties; nullable values can stay
 * unset, while examID is a plain int defaulting to zero.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Milavo.Offline.Shared.Communication.DTO;

public partial class ExamSettingsDTO : DTOBase
{
    [ObservableProperty]
    public int? passingScore;

    [ObservableProperty]
    public bool? isLTR;

    [ObservableProperty]
    public bool? scrambleQuestions;

    [ObservableProperty]
    public int? defaultQuestionTime;

    [ObservableProperty]
    public bool? canReturn;

    [ObservableProperty]
    public int examID;
}
