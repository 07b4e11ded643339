using System.Collections.ObjectModel;
using AutoMapper.Configuration.Annotations;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Milavo.Offline.Shared.Communication.DTO
{
	public partial class UnitDTO : DTOBase
	{
		/// <summary>
		/// Partial class so the toolkit source generator can add a public notifying property for
		/// each field marked ObservableProperty.
		/// </summary>
		[ObservableProperty]
		int id;

		[ObservableProperty]
		int? typeId;

		[ObservableProperty]
		int? refId;

		[ObservableProperty]
		string title;

		[ObservableProperty]
		string passcode;

		[ObservableProperty]
		bool completeTaskAfterReview;

		[ObservableProperty]
		string author;

		[ObservableProperty]
		string summary;

		[ObservableProperty]
		string text;

		[ObservableProperty]
		ArticleDTO article;

		[ObservableProperty]
		VideoDTO video;

		[ObservableProperty]
		GameDTO game;

		[ObservableProperty]
		ExamDTO exam;

		/// <summary>
		/// Starts as an empty collection, so a new unit has no attachments rather than null.
		/// </summary>
		[ObservableProperty]
		ObservableCollection<AttachmentDTO> attachments = new();

		/// <summary>
		/// False means the unit holds local changes not yet synced with the central database.
		/// </summary>
		[ObservableProperty]
		bool synced; // Tato položka nám umožní zjištovat, jestli jsou data stejná jak v centrální db. Nemají tedy žádné lokální nasyncované změny. Pokud ano je to = false
		[ObservableProperty]
		int chapterId;

		/// <summary>
		/// Ignored by AutoMapper, so mapping never overwrites this local UI state.
		/// </summary>
		[Ignore]
		[ObservableProperty]
		bool selected;

		[ObservableProperty]
		int? sortID;

		/// <summary>
		/// Local flag ignored by AutoMapper; true when Results holds a measured time for this unit.
		/// </summary>
		[Ignore]
		[ObservableProperty]
		bool completed; // true, pokud v tabulce Results odpovídající jednotce existuje změřený čas

		/// <summary>
		/// Ignored by AutoMapper; when true the unit cannot be started.
		/// </summary>
		[Ignore]
		[ObservableProperty]
		bool locked; // Pokud je true, nelze jednotkou zahájit 
	}
}
