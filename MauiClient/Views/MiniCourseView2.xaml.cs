/*
 * Tappable content view that forwards taps to a bindable command. Command and CommandParameter are
 * bindable properties so a parent can bind them. The tap handler added in the constructor runs the
 * command with that parameter, and does nothing when no command is set.
 */
using System.Windows.Input;

namespace MauiClient.Views;

public partial class MiniCourseView2 : ContentView
{
    /// <summary>
    /// Registered with this class as owner type; a tap fires Command only when
    /// CanExecute returns true for CommandParameter.
    /// </summary>
    public static readonly BindableProperty CommandProperty =
        BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MiniCourseView2), null);

    /// <summary>
    /// The default is null, and CanExecute and Execute receive it as is.
    /// </summary>
    public static readonly BindableProperty CommandParameterProperty =
        BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(MiniCourseView2), null);

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public MiniCourseView2()
    {
        InitializeComponent();

        var tap = new TapGestureRecognizer();
        tap.Tapped += (s, e) =>
        {
            if (Command?.CanExecute(CommandParameter) == true)
                Command.Execute(CommandParameter);
        };
        GestureRecognizers.Add(tap);

        // Set after InitializeComponent, so it overrides any direction the XAML set and flows to
        // child elements.
        FlowDirection = FlowDirection.RightToLeft;
    }
}
