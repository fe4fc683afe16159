using System.Collections.Generic;

namespace BellaNiaTel
{
    /// <summary>
    /// What the app keeps about the connected device besides the view model's screen state: the
    /// register lists of the Modbus pages, the data types of the MODD file and the reference tables
    /// ("@name:key;text,...") that chart titles follow.
    /// </summary>
    public class MainModel
    {
        public List<ModbusRegItem> ModbusRegReadItems { get; set; } = new List<ModbusRegItem>();
        public List<ModbusRegItem> ModbusRegWriteItems { get; set; } = new List<ModbusRegItem>();
        public List<ModbusRegItem> RWPageModbusRegItems { get; set; } = new List<ModbusRegItem>();
        public Dictionary<string, Dictionary<int, string>> refListByID { get; } = new Dictionary<string, Dictionary<int, string>>();
        public List<DataTypeCls> DataTypes { get; } = new List<DataTypeCls>();
    }

    /// <summary>One collection of data items of the MODD file, shown only when its condition holds.</summary>
    public class DevDataItems
    {
        private readonly List<DevDataItem> _dataItems = new List<DevDataItem>();

        public string Name { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public ItemCondition itemCond { get; private set; }
        public IEnumerable<DevDataItem> DataItems => _dataItems;

        public void AddCond(ItemCondition cond) => itemCond = cond;
        public void AddItems(DevDataItem item) => _dataItems.Add(item);
    }

    /// <summary>One data item of the MODD file: where it lives on the device and how to show it.</summary>
    public class DevDataItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public uint ModbusAddr { get; set; }
        public string AccessRights { get; set; }
        public string AccessLevel { get; set; }
        public string Endian { get; set; }
        public double MaxVal { get; set; }
        public double MinVal { get; set; }
        public double ScaleFactor { get; set; }
        public int BitLen { get; set; }
        public int BitPos { get; set; }
        public string DispFormat { get; set; }
        public string Units { get; set; }
        public byte NumRegs { get; set; }
        public string Value { get; set; }
        public List<DataTypeRef> DataTypes { get; } = new List<DataTypeRef>();
        public Dictionary<string, int> SingleValuesDict { get; set; }
        public List<string> SingleValDispStrs { get; set; }
    }

    /// <summary>A data type an item uses; Cond null means "always", otherwise only while Cond holds.</summary>
    public class DataTypeRef
    {
        public DataTypeRef(string id, string name, ItemCondition cond)
        {
            ID = id;
            Name = name;
            Cond = cond;
        }

        public string ID { get; }
        public string Name { get; }
        public ItemCondition Cond { get; }
    }

    /// <summary>Holds when the item with ID IDRef currently reads Value.</summary>
    public class ItemCondition
    {
        public string IDRef { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A data type of the MODD file's type collection.</summary>
    public class DataTypeCls
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string Encoding { get; set; }
        public int BitLen { get; set; }
        public List<SingleValue> SingleValues { get; } = new List<SingleValue>();
        public List<ValueRange> ValueRanges { get; } = new List<ValueRange>();
        public List<RecordItem> RecordItems { get; } = new List<RecordItem>();
    }

    public class SingleValue
    {
        public string Val { get; set; }
        public string Name { get; set; }
        public bool Display { get; set; }
    }

    public class ValueRange
    {
        public string Lower { get; set; }
        public string Upper { get; set; }
        public string Name { get; set; }
    }

    public class RecordItem
    {
        public int BitOffset { get; set; }
        public string DataTypeRef { get; set; }
    }
}
