/*
 * Carries an attachment's title, text, file name, URL, size, MD5 bytes, path, type id and unit id
 * as observable properties generated by the toolkit.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Milavo.Offline.Shared.Communication.DTO
{
	public partial class AttachmentDTO : DTOBase
	{
		[ObservableProperty]
		int id;

		[ObservableProperty]
		string title;

		[ObservableProperty]
		string text;

		[ObservableProperty]
		string fileName;

		[ObservableProperty]
		string url;

		/// <summary>
		/// Nullable, so an unknown length stays distinct from zero.
		/// </summary>
		[ObservableProperty]
		long? length;

		[ObservableProperty]
		byte[] md5;

		[ObservableProperty]
		string path;

		[ObservableProperty]
		int typeID;

		[ObservableProperty]
		int unitId;
	}
}
