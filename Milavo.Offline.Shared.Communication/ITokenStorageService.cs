namespace Milavo.Offline.Shared.Communication;

/// <summary>
/// Keeps the logged-in account's UID on disk, protected; an unreadable file reads as null.
/// </summary>
public interface ITokenStorageService
{
	void SaveTokenAsync(Guid accountUID);
	Task<Guid?> GetTokenAsync();
}
