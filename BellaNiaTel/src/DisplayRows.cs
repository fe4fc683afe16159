using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Telerik.Maui.Controls.Compatibility.Chart;

namespace BellaNiaTel
{
    // The rows the pages show. Each list is rebuilt and assigned anew when its values change, so
    // the rows themselves need no change notification.

    /// <summary>One setting of the device header (settings page).</summary>
    public class DeviceHeaderItem
    {
        public string Name { get; set; }
        public string ModBusAddr { get; set; }
        public byte NumRegs { get; set; }
        public string AccessRights { get; set; }
        public string DispFormat { get; set; }
        /// <summary>"labeleditor", "comboeditor" or "texteditor".</summary>
        public string EditorType { get; set; }
        public string Value { get; set; }
        public string ValueType { get; set; }
        public string SelectedValue { get; set; }
        public DateTime TimeVal { get; set; }
        public Dictionary<string, int> SingleValuesDict { get; set; }
        public List<string> SingleValDispStrs { get; set; }
    }

    /// <summary>One parameter row (all-parameters page).</summary>
    public class DataItemDispRow
    {
        public string Name { get; set; }
        public string Units { get; set; }
        public string GroupName { get; set; }
        public string ModBusAddr { get; set; }
        public byte NumRegs { get; set; }
        public string AccessRights { get; set; }
        /// <summary>"labeleditor", "comboeditor", "texteditor" or "emptyeditor".</summary>
        public string EditorType { get; set; }
        public string Value { get; set; }
        public string OrigValue { get; set; }
        public string ValueType { get; set; }
        public string SelectedValue { get; set; }
        public int SelectedValueIdx { get; set; }
        public int BitLen { get; set; }
        public int BitPos { get; set; }
        public double ScaleFactor { get; set; }
        public DateTime TimeVal { get; set; }
        public bool WroteChgs { get; set; }
        public Dictionary<string, int> SingleValuesDict { get; set; }
        public ObservableCollection<string> SingleValDispStrs { get; set; }
    }

    /// <summary>A named group of parameter rows; GroupIcon tells collapsed from expanded.</summary>
    public class DataItemDispRowGrp : List<DataItemDispRow>
    {
        public DataItemDispRowGrp(string name, List<DataItemDispRow> rows) : base(rows)
        {
            Name = name;
        }

        public string Name { get; }
        public string GroupIcon { get; set; }
    }

    /// <summary>A state indicator of the demo page: Value picks the colour from IndStates.</summary>
    public class IndItemData
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int NumStates { get; set; }
        public Dictionary<int, string> IndStates { get; set; }
        public Brush FillColor { get; set; }

        public IndItemData Clone() => (IndItemData)MemberwiseClone();
    }

    /// <summary>One chart series of the demo page and its optional fixed Y range.</summary>
    public class SeriesData
    {
        public LineSeries theSeries { get; set; }
        public bool RangeSetForYAxis { get; set; }
        public float rangeMin { get; set; }
        public float rangeMax { get; set; }
        public string Title { get; set; }
        public string VarRef { get; set; }
    }

    /// <summary>One register row of the Modbus pages.</summary>
    public class ModbusRegItem
    {
        public string RegID { get; set; }
        public string Val { get; set; }
        public uint ModbusAddr { get; set; }
        public byte NumRegs { get; set; }
    }

    /// <summary>One row of the demo table.</summary>
    public class TableDataRow
    {
        public DateTime CurTime { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>One chart point; Label names the value when it is shown as the latest reading.</summary>
    public class DataPoint
    {
        public DataPoint(double x, double y, string label)
        {
            XValue = x;
            YValue = y;
            Label = label;
        }

        public double XValue { get; set; }
        public double YValue { get; set; }
        public string Label { get; set; }
        public DateTime TimeVal { get; set; }
    }
}
