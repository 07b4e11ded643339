/*
 * Carries an article's id, Guid, path and unit id as observable properties generated by the
 * toolkit.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Milavo.Offline.Shared.Communication.DTO
{
	public partial class ArticleDTO : DTOBase
	{
		[ObservableProperty]
		int id;

		[ObservableProperty]
		Guid uid;

		[ObservableProperty]
		string path;

		[ObservableProperty]
		int unitId;
	}
}
