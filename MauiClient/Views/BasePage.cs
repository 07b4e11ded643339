using MauiClient.Repositories;

namespace MauiClient.Views;

/// <summary>
/// Base of the pages: shows above the page's own content the online text on the online colour and
/// the file sync status, from the DataRepository.
/// </summary>
public class BasePage : ContentPage
{
    public BasePage(DataRepository repo)
    {
        Repo = repo;
        ControlTemplate = new ControlTemplate(() =>
        {
            var online = new Label { Padding = 4 };
            online.SetBinding(Label.TextProperty, new Binding(nameof(DataRepository.OnlineColorString), source: repo));
            online.SetBinding(BackgroundColorProperty, new Binding(nameof(DataRepository.OnlineColor), source: repo));
            var status = new Label();
            status.SetBinding(Label.TextProperty, new Binding(nameof(DataRepository.SyncStatus), source: repo));
            var grid = new Grid { RowDefinitions = new RowDefinitionCollection(new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star)) };
            grid.Add(online, 0, 0);
            grid.Add(status, 0, 1);
            grid.Add(new ContentPresenter(), 0, 2);
            return grid;
        });
    }

    public DataRepository Repo { get; }
}
