// Stand-in for Telerik UI for .NET MAUI (not served by any package registry): the namespaces the app names outside
// the chart. Data holders only, nothing is drawn.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace Telerik.Maui.Controls
{
   /// <summary>A busy spinner: only its IsBusy state.</summary>
   public class RadBusyIndicator : ContentView
   {
      public static readonly BindableProperty IsBusyProperty =
         BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator), false);

      public bool IsBusy
      {
         get => (bool)GetValue(IsBusyProperty);
         set => SetValue(IsBusyProperty, value);
      } // IsBusy
   } // public class RadBusyIndicator
} // namespace Telerik.Maui.Controls

namespace Telerik.Maui.Controls.Compatibility
{
   public static class AppHostBuilderExtensions
   {
      /// <summary>Registers the Telerik controls; the stand-ins need no handlers, so nothing is added.</summary>
      public static MauiAppBuilder UseTelerik(this MauiAppBuilder builder) => builder; // UseTelerik()
   } // public static class AppHostBuilderExtensions
} // namespace Telerik.Maui.Controls.Compatibility

namespace Telerik.Maui.Controls.Compatibility.DataControls
{
   public class RadListView : View
   {
   } // public class RadListView
} // namespace Telerik.Maui.Controls.Compatibility.DataControls
