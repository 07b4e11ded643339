/*
 * Derives the tenant number from a registry value named after the install directory. Port, display
 * name, logo, hero image, API host and referer all follow from that number, and a negative stored
 * number marks a QA install.
 */
using Microsoft.Win32;

namespace Milavo.Offline.Shared.Communication;

public static class TenantTools
{

	private const int DEFAULT_TENANT = 4;
	/// <summary>
	/// This reads the registry again on every access, because only the absolute value is kept in
	/// TenantID.
	/// </summary>
	public static bool IsQA => GetTenantID() < 0;
	public static int TenantPort => 7064 + TenantID;
	public static string Name => (TenantID switch { 1 => "Milavo", 2 => "Cytavex", 3 => "Zalvirio", 4 => "English Courses", _ => "No Name" }) + (IsQA ? " ** QA ** QA ** QA ** QA ** QA ** QA ** QA **" : "");
	public static string Logo => $"logo_{TenantID}.png";
	public static string DefaultHero => TenantID switch { 2 => "cytavex_hero.png", 4 => "english_hero.png", _ => "default_hero.png" };

	public static string TenantAPIHost
	{
		// tenant id < 0 means QA related
		get
		{
			if (IsQA)
			{
				return "https://offline.qa-host.example/v1/";
			}
			else
				return "https://offline.app-host.example/v1/";
		}
	}


	public static string Referer => TenantID switch
	{
		2 => "https://tenant2.app-host.example",
		3 => "https://tenant3.app-host.example",
		4 => "https://tenant4.app-host.example",
		_ => "https://app.app-host.example"
	};

	private static int GetTenantID()
	{
		try
		{
			string dir = Environment.CurrentDirectory;

			if (dir.EndsWith("server", StringComparison.InvariantCultureIgnoreCase))
			{
				// A "server" subfolder uses its parent directory as the key, so both resolve to
				// the same tenant.
				dir = Path.GetFullPath(Path.Combine(dir, ".."));
			}
			int id = 0;
			using (var reg = Registry.LocalMachine.OpenSubKey(@"Software\Milavo\Tenants"))
			{
				if (reg is not null)
				{
					// The registry value name is the install directory. An empty, missing or
					// non-numeric value reads as 0 and falls back to the default; a negative one
					// (QA) is kept.
					int.TryParse(reg.GetValue(dir)?.ToString(), out id);
				}
			}
			if (id == 0)
			{
				return DEFAULT_TENANT;
			}
			return id;
		}
		catch { return DEFAULT_TENANT; }
	}

	/// <summary>
	/// This is computed once. For example, a stored value of -2 gives TenantID 2 and port 7066,
	/// while IsQA stays true.
	/// </summary>
	public static int TenantID { get; } = Math.Abs(GetTenantID());

}
