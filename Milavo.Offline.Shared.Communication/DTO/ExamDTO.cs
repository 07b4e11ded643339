/*
 * Holds an exam as observable fields. The toolkit generates a public property with change
 * notification for each field, so bound views follow edits to settings, questions or unit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace Milavo.Offline.Shared.Communication.DTO
{
    public partial class ExamDTO : DTOBase
    {
        [ObservableProperty]
        private int id;

        [ObservableProperty]
        private string name;

        [ObservableProperty]
        private ExamSettingsDTO settings;

        [ObservableProperty]
        private ObservableCollection<ExamQuestionDTO> questions;

        [ObservableProperty]
        private int unitId;

    }
}
