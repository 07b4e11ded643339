/*
 * Builds file paths under the working directory or a shared application-data folder, optionally
 * inside a trash subfolder.
 */
namespace Milavo.Offline.Shared.Communication;

public static class FileTools
{
	public static string SpecialFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Data3");
	public static string GetFullPath(string path, bool trash = false, bool common = false)
	{
		string root = common ? SpecialFolder : Environment.CurrentDirectory;
		// Leading backslashes are trimmed so Path.Combine keeps the root, and an empty segment is
		// skipped. For example, "\a.txt" with trash set becomes root\trash\a.txt.
		return Path.Combine(root, trash ? "trash" : "", path.TrimStart('\\'));
	}
}
