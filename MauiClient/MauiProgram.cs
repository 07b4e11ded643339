using MauiClient.Repositories;
using MauiClient.ViewModels;
using MauiClient.Views;
using Microsoft.AspNetCore.DataProtection.Infrastructure;
using Milavo.Offline.Shared.Communication;

namespace MauiClient;

public static class MauiProgram
{
    /// <summary>
    /// One Client and one DataRepository serve the whole app; view models and pages are made anew
    /// each time the Shell asks for them.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddSingleton<IApplicationDiscriminator, ClientDiscriminator>();
        builder.Services.AddCommunication();
        builder.Services.AddSingleton<DataRepository>();

        builder.Services.AddTransient<SecondPageViewModel>();
        builder.Services.AddTransient<CourseListViewModel>();
        builder.Services.AddTransient<CourseSyllabusViewModel>();
        builder.Services.AddTransient<ExamViewModel>();

        builder.Services.AddTransient<SecondPage>();
        builder.Services.AddTransient<CourseListPage>();
        builder.Services.AddTransient<CourseSyllabusPage>();
        builder.Services.AddTransient<CoursePage>();

        return builder.Build();
    }

    /// <summary>
    /// Data protection would name the app by IHostEnvironment.ContentRootPath, which MAUI throws on;
    /// a fixed name also keeps the stored token readable wherever the app is installed.
    /// </summary>
    class ClientDiscriminator : IApplicationDiscriminator
    {
        public string Discriminator => "Milavo Client";
    }
}
