using CommunityToolkit.Mvvm.ComponentModel;

namespace Milavo.Offline.Shared.Communication.DTO;

/// <summary>
/// Base of every transfer object, so each one notifies bound views of its changes.
/// </summary>
public class DTOBase : ObservableObject
{
}
