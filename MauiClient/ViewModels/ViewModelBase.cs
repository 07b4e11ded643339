using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace MauiClient.ViewModels;

/// <summary>
/// Base of the view models: notifies bound views and keeps the logger when one is given.
/// </summary>
public abstract class ViewModelBase<T> : ObservableObject
{
    protected readonly ILogger<T>? _logger;

    protected ViewModelBase()
    {
    }

    protected ViewModelBase(ILogger<T> logger)
    {
        _logger = logger;
    }
}
