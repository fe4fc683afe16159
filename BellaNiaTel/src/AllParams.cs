/*
 * A page whose visible layout comes entirely from its paired XAML markup, built when the page is
 * constructed.
 */
namespace BellaNiaTel;
using System;
using System.Timers;
using Telerik.Maui.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics.Text;
using static BellaNiaTel.MainPage;
using static Microsoft.Maui.ApplicationModel.Permissions;

public partial class AllParams : ContentPage
{
    private bool isInitializing = false;
    public AllParams()
    {
        // Builds the controls declared in XAML, so named elements stay null until this call
        // returns.
        InitializeComponent();
    }
    private void ListViewAllParams_Loaded(object sender, EventArgs e)
    {
    }
}
