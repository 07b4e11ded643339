/*
 * Holds a user's submitted task for a unit, with its review outcome, as observable fields so views
 * update when status, notes or score change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace Milavo.Offline.Shared.Communication.DTO
{
    public partial class UserTaskDTO : DTOBase
    {
        [ObservableProperty]
        private int id;

        [ObservableProperty]
        private int unitID;

        [ObservableProperty]
        private Guid userUid;

        [ObservableProperty]
        private string text;

        [ObservableProperty]
        private string filename;

        [ObservableProperty]
        private DateTime created;

        [ObservableProperty]
        private UserTaskStatuses statusID;

        [ObservableProperty]
        private DateTime? reviewed;

        [ObservableProperty]
        private string reviewNotes;

        [ObservableProperty]
        private int? finalScore;

        /// <summary>
        /// Maps the status to a Hebrew display label, and any other value falls back to its number,
        /// so 7 becomes "7". It has no backing field, so a StatusID change raises no notice for it.
        /// </summary>
        public string StatusName => StatusID switch
        {
            UserTaskStatuses.Submited => "הוגש",
            UserTaskStatuses.Rejected => "נכשל",
            UserTaskStatuses.Approved => "עבר",
            _ => ((int)StatusID).ToString(),
        };
    }
}
