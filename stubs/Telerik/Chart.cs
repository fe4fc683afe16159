// Stand-in for Telerik UI for .NET MAUI charts (Telerik.Maui.Controls.Compatibility.Chart, not served by any package
// registry): data holders only, nothing is drawn. The chart hands its BindingContext on to its series, so a series'
// ItemsSource binding (e.g. to the view model's ChartData) resolves as it would in the real chart.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Microsoft.Maui.Controls;

namespace Telerik.Maui.Controls.Compatibility.Chart
{
   public class RadCartesianChart : View
   {
      public RadCartesianChart()
      {
         Series.CollectionChanged += OnSeriesChanged;
      } // RadCartesianChart()

      public ObservableCollection<CartesianSeries> Series { get; } = new ObservableCollection<CartesianSeries>();
      public CartesianAxis HorizontalAxis { get; set; }
      public CartesianAxis VerticalAxis { get; set; }

      protected override void OnBindingContextChanged()
      {
         base.OnBindingContextChanged();
         foreach (var series in Series)
         {
            SetInheritedBindingContext(series, BindingContext);
         }
      } // OnBindingContextChanged()

      private void OnSeriesChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         foreach (var series in e.NewItems?.OfType<CartesianSeries>() ?? Enumerable.Empty<CartesianSeries>())
         {
            SetInheritedBindingContext(series, BindingContext);
         }
      } // OnSeriesChanged()
   } // public class RadCartesianChart

   public abstract class CartesianSeries : BindableObject
   {
   } // public abstract class CartesianSeries

   public class LineSeries : CartesianSeries
   {
      public static readonly BindableProperty ItemsSourceProperty =
         BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(LineSeries));

      public IEnumerable ItemsSource
      {
         get => (IEnumerable)GetValue(ItemsSourceProperty);
         set => SetValue(ItemsSourceProperty, value);
      } // ItemsSource

      /// <summary>Which property of an item is the point's value (Y).</summary>
      public DataPointBinding ValueBinding { get; set; }
      /// <summary>Which property of an item is the point's category (X).</summary>
      public DataPointBinding CategoryBinding { get; set; }
   } // public class LineSeries

   public abstract class DataPointBinding
   {
   } // public abstract class DataPointBinding

   public class PropertyNameDataPointBinding : DataPointBinding
   {
      public PropertyNameDataPointBinding(string propertyName)
      {
         PropertyName = propertyName;
      } // PropertyNameDataPointBinding()

      public string PropertyName { get; set; }
   } // public class PropertyNameDataPointBinding

   public abstract class CartesianAxis : BindableObject
   {
   } // public abstract class CartesianAxis

   public class NumericalAxis : CartesianAxis
   {
      public double Maximum { get; set; } = double.NaN;
      public double Minimum { get; set; } = double.NaN;
   } // public class NumericalAxis
} // namespace Telerik.Maui.Controls.Compatibility.Chart
