/*
 * Holds a course's data as bindable properties generated by the MVVM toolkit, with chapters and
 * tags as observable collections. LocalHero and LocalBackground resolve an image to a copy under
 * the server's tenants/{tenant}/courses/{id} folder when that file exists, and to the rewritten
 * remote URL otherwise.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;

namespace Milavo.Offline.Shared.Communication.DTO;

public partial class CourseDTO : DTOBase
{
    [ObservableProperty]
    private int id;

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private string description;

    [ObservableProperty]
    private DateOnly? expires;

    [ObservableProperty]
    private int? gender;

    [ObservableProperty]
    private string creatorName;

    [ObservableProperty]
    private long? lastUpdate;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LocalBackground))]
    private string? background;

    [ObservableProperty]
    private int? viewMin;

    [ObservableProperty]
    private int? viewMax;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LocalHero))]
    private string? hero;

    [ObservableProperty]
    private string? intro;

    /// <summary>
    /// Chapters starts empty, while Tags has no initializer and stays null until assigned.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ChapterDTO> chapters = [];

    [ObservableProperty]
    private ObservableCollection<string> tags;

    [ObservableProperty]
    private bool? isLinear;

    public string LocalHero
    {
        get
        {
            // With no Hero, the lookup and the fallback below both use the default hero's file name.
            string fileName = Path.GetFileName(Hero ?? TenantTools.DefaultHero);
            // The root defaults to a Server folder beside the running app; if the fixed directory
            // checked next exists, it replaces that root.
            string server = Path.Combine(AppContext.BaseDirectory, "Server");
			if (Directory.Exists(@"D:\Projects\MilavoOffline\Services\Server\bin\Debug\net8.0-windows\win-x64"))
			{
                server = @"D:\Projects\MilavoOffline\Services\Server\bin\Debug\net8.0-windows\win-x64";
			}
			// Example: tenant 5, course 12 and a hero ending in x.jpg give
			// {root}/tenants/5/courses/12/x.jpg. Only Hero changes raise notification for this
			// value, not Id or file changes.
			string localPath = Path.Combine(server, "tenants", TenantTools.TenantID.ToString(), "courses", Id.ToString(), fileName);
            if (File.Exists(localPath))
            {
                return localPath;
            }
            // With no local copy, the courses prefix of the media store is swapped for the CDN
            // host; URLs without that prefix return unchanged.
            return (Hero ?? TenantTools.DefaultHero).Replace("https://media-store.example/courses/", "https://media-cdn.example/");
        }
    }

    public string LocalBackground
    {
        get
        {
            // Same lookup as LocalHero, keyed on Background and also falling back to the default
            // hero image.
            string fileName = Path.GetFileName(Background ?? TenantTools.DefaultHero);
            string server = Path.Combine(AppContext.BaseDirectory, "Server");
			if (Directory.Exists(@"D:\Projects\MilavoOffline\Services\Server\bin\Debug\net8.0-windows\win-x64"))
			{
                server = @"D:\Projects\MilavoOffline\Services\Server\bin\Debug\net8.0-windows\win-x64";
			}
			string localPath = Path.Combine(server, "tenants", TenantTools.TenantID.ToString(), "courses", Id.ToString(), fileName);
            if (File.Exists(localPath))
            {
                return localPath;
            }
            return (Background ?? TenantTools.DefaultHero).Replace("https://media-store.example/courses/", "https://media-cdn.example/");
        }
    }

}
