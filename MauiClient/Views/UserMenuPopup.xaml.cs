/*
 * Popup menu whose profile, studio and logout handlers each only close the popup, taking no other
 * action.
 */
using System;
using CommunityToolkit.Maui.Views;

namespace MauiClient.Views;

public partial class UserMenuPopup : Popup
{
    public UserMenuPopup()
    {
        InitializeComponent();
    }

    private void OnProfileClicked(object sender, EventArgs e)
    {
        Close();
    }

    private void OnStudioClicked(object sender, EventArgs e)
    {
        Close();
    }

    private void OnLogoutClicked(object sender, EventArgs e)
    {
        Close();
    }
}
