// The MODD file (a device's description) as XmlSerializer classes, in place of the generated Liquid XML classes.
// Every XML name is its property's name in lower case; a list's elements take the singular (Dataitemss -> <dataitems>,
// Seriess -> <series>, Datatypes1 -> <conddatatype>, Value1 -> value). Attributes left out read as null where the
// property is nullable, else as 0 or empty. ModbusAddr is a 4xxxx holding-register reference (40001 = address 0).
//
// <modd>
//   <icon filename="sensor.png"/>
//   <settings>
//     <deviceheader>
//       <devicehdritem id="sid" name="SID" numregs="1" modbusaddr="40603" accessrights="rw" format="" datatype="unsignedbyte">
//         <singlevalue val="1" text="1"/>
//       </devicehdritem>
//     </deviceheader>
//   </settings>
//   <datatypecollection>
//     <datatype id="onoff" name="On/Off" description="" type="unsignedbyte" bitlength="8">
//       <singlevalue val="0" text="Off"/>
//       <valuerange id="pct" min="0" max="100"/>
//       <recorditem bitoffset="0"><datatyperef datatypeid="u8"/></recorditem>
//     </datatype>
//   </datatypecollection>
//   <dataitems id="main" name="Main" description="">
//     <condition idref="mode" value="1"/>
//     <dataitem id="temp" name="Temperature" description="" modbusaddr="40101" accessrights="ro" accesslevel="user"
//               endian="big" maxval="100" minval="0" scale="0.1" bitlength="16" bitposition="3" format="decimal:1"
//               units="C" numregs="1" datatype="integer">
//       <conddatatype><condition idref="mode" value="2"/><datatyperef datatypeid="onoff"/></conddatatype>
//       <singlevalue val="0" text="Off"/>
//     </dataitem>
//   </dataitems>
//   <demo>
//     <uielements>
//       <uielement type="graph" title="Tank">            type: graph | table | indicator | readwrite
//         <xaxis title="Time"/>
//         <yaxis title="Level"><series val="temp" title="Level" rangemin="0" rangemax="100"/></yaxis>
//         <input val="temp" numstates="2" states="0:Red;1:Green"/>
//       </uielement>
//     </uielements>
//   </demo>
// </modd>
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace LiquidXmlObjects.BannerMODDFileSchema.Tns
{
    /// <summary>
    /// Root of a MODD document. Each child element is optional, and Dataitemss collects every
    /// &lt;dataitems&gt; group in document order.
    /// </summary>
    [XmlRoot("modd")]
    public class ModdElm
    {
        /// <summary>
        /// Single reference-typed children such as Icon, Settings, Datatypecollection and Demo stay
        /// null when their element is absent, so readers must check them.
        /// </summary>
        [XmlElement("icon")] public IconElm Icon { get; set; }
        [XmlElement("settings")] public SettingsElm Settings { get; set; }
        [XmlElement("datatypecollection")] public DatatypecollectionElm Datatypecollection { get; set; }
        /// <summary>
        /// Initialised in the constructor that XmlSerializer calls, so a file without
        /// &lt;dataitems&gt; gives an empty list, not null.
        /// </summary>
        [XmlElement("dataitems")] public List<DataitemsElm> Dataitemss { get; set; } = new List<DataitemsElm>();
        [XmlElement("demo")] public DemoElm Demo { get; set; }

        public class IconElm
        {
            [XmlAttribute("filename")] public string Filename { get; set; }
        }

        /// <summary>
        /// Maps one raw value to its display text; header items, data types and data items all use
        /// this shape for their enumerated values.
        /// </summary>
        public class SinglevalueElm
        {
            /// <summary>
            /// A missing val reads as 0, and val text that is not an integer makes deserialisation
            /// fail.
            /// </summary>
            [XmlAttribute("val")] public int Val { get; set; }
            [XmlAttribute("text")] public string Text { get; set; }
        }

        public class ConditionElm
        {
            [XmlAttribute("idref")] public string Idref { get; set; }
            /// <summary>
            /// The typed value for code to use. XmlSerializer skips it and goes through Value1Text,
            /// so null means the attribute was missing or blank.
            /// </summary>
            [XmlIgnore] public byte? Value1 { get; set; }
            /// <summary>
            /// Parsed as a byte, so the value attribute must lie from 0 to 255: '300' overflows,
            /// while ' 7 ' gives 7 after trimming. A null Value1 makes the getter return null, and
            /// the attribute is left out on write.
            /// </summary>
            [XmlAttribute("value")] public string Value1Text { get => Num.Text(Value1); set => Value1 = Num.Parse<byte>(value); }
        }

        public class DatatyperefElm
        {
            [XmlAttribute("datatypeid")] public string DatatypeId { get; set; }
        }

        public class SettingsElm
        {
            [XmlElement("deviceheader")] public DeviceheaderElm Deviceheader { get; set; }

            public class DeviceheaderElm
            {
                /// <summary>
                /// Initialised, so a &lt;deviceheader&gt; with no items gives an empty list.
                /// </summary>
                [XmlElement("devicehdritem")] public List<DevicehdritemElm> Devicehdritems { get; set; } = new List<DevicehdritemElm>();
            }

            public class DevicehdritemElm
            {
                [XmlAttribute("id")] public string Id { get; set; }
                [XmlAttribute("name")] public string Name { get; set; }
                /// <summary>
                /// numregs is a byte, so register counts above 255 cannot be read.
                /// </summary>
                [XmlAttribute("numregs")] public byte Numregs { get; set; }
                /// <summary>
                /// A 4xxxx reference as described above: 40603 in the example is address 602.
                /// </summary>
                [XmlAttribute("modbusaddr")] public int ModbusAddr { get; set; }
                [XmlAttribute("accessrights")] public string AccessRights { get; set; }
                [XmlAttribute("format")] public string Format { get; set; }
                [XmlAttribute("datatype")] public string Datatype { get; set; }
                [XmlElement("singlevalue")] public List<SinglevalueElm> Singlevalues { get; set; }
            }
        }

        public class DatatypecollectionElm
        {
            [XmlElement("datatype")] public List<DatatypeElm> Datatypes { get; set; } = new List<DatatypeElm>();

            public class DatatypeElm
            {
                [XmlAttribute("id")] public string Id { get; set; }
                [XmlAttribute("name")] public string Name { get; set; }
                [XmlAttribute("description")] public string Description { get; set; }
                [XmlAttribute("type")] public string Type { get; set; }
                [XmlIgnore] public int? Bitlength { get; set; }
                /// <summary>
                /// Same nullable pattern as ConditionElm.Value1Text, parsed here as an int with the
                /// invariant culture.
                /// </summary>
                [XmlAttribute("bitlength")] public string BitlengthText { get => Num.Text(Bitlength); set => Bitlength = Num.Parse<int>(value); }
                [XmlElement("singlevalue")] public List<SinglevalueElm> Singlevalues { get; set; }
                /// <summary>
                /// A single element, not a list: each data type has at most one optional min/max
                /// range.
                /// </summary>
                [XmlElement("valuerange")] public ValuerangeElm Valuerange { get; set; }
                [XmlElement("recorditem")] public List<RecorditemElm> RecordItems { get; set; }
            }

            public class ValuerangeElm
            {
                [XmlAttribute("id")] public string Id { get; set; }
                /// <summary>
                /// Min and Max are plain doubles, so a missing bound reads as 0 rather than null.
                /// </summary>
                [XmlAttribute("min")] public double Min { get; set; }
                [XmlAttribute("max")] public double Max { get; set; }
            }

            public class RecorditemElm
            {
                /// <summary>
                /// A missing bitoffset reads as 0, the same as an explicit 0.
                /// </summary>
                [XmlAttribute("bitoffset")] public int BitOffset { get; set; }
                [XmlElement("datatyperef")] public DatatyperefElm DatatypeRef { get; set; }
            }
        }

        public class DataitemsElm
        {
            [XmlAttribute("id")] public string Id { get; set; }
            [XmlAttribute("name")] public string Name { get; set; }
            [XmlAttribute("description")] public string Description { get; set; }
            /// <summary>
            /// One optional condition for the whole group; null when the group has none.
            /// </summary>
            [XmlElement("condition")] public ConditionElm Condition { get; set; }
            [XmlElement("dataitem")] public List<DataitemElm> Dataitems { get; set; } = new List<DataitemElm>();

            public class DataitemElm
            {
                [XmlAttribute("id")] public string Id { get; set; }
                [XmlAttribute("name")] public string Name { get; set; }
                [XmlAttribute("description")] public string Description { get; set; }
                /// <summary>
                /// Unsigned, unlike DevicehdritemElm.ModbusAddr; 40101 in the example is address
                /// 100.
                /// </summary>
                [XmlAttribute("modbusaddr")] public uint ModbusAddr { get; set; }
                [XmlAttribute("accessrights")] public string AccessRights { get; set; }
                [XmlAttribute("accesslevel")] public string Accesslevel { get; set; }
                [XmlAttribute("endian")] public string Endian { get; set; }
                [XmlIgnore] public double? MaxVal { get; set; }
                /// <summary>
                /// Optional bounds: leaving maxval or minval out gives null, which differs from a
                /// bound of 0.
                /// </summary>
                [XmlAttribute("maxval")] public string MaxValText { get => Num.Text(MaxVal); set => MaxVal = Num.Parse<double>(value); }
                [XmlIgnore] public double? MinVal { get; set; }
                [XmlAttribute("minval")] public string MinValText { get => Num.Text(MinVal); set => MinVal = Num.Parse<double>(value); }
                /// <summary>
                /// Scale is not nullable, so a data item without a scale attribute reads 0, not 1.
                /// </summary>
                [XmlAttribute("scale")] public double Scale { get; set; }
                [XmlIgnore] public int? Bitlength { get; set; }
                [XmlAttribute("bitlength")] public string BitlengthText { get => Num.Text(Bitlength); set => Bitlength = Num.Parse<int>(value); }
                [XmlIgnore] public int? Bitposition { get; set; }
                /// <summary>
                /// bitposition="3" parses to 3; a missing or blank attribute gives null, which
                /// differs from position 0.
                /// </summary>
                [XmlAttribute("bitposition")] public string BitpositionText { get => Num.Text(Bitposition); set => Bitposition = Num.Parse<int>(value); }
                [XmlAttribute("format")] public string Format { get; set; }
                [XmlAttribute("units")] public string Units { get; set; }
                [XmlAttribute("numregs")] public byte Numregs { get; set; }
                [XmlAttribute("datatype")] public string Datatype { get; set; }
                /// <summary>
                /// Each &lt;conddatatype&gt; pairs a condition with a data type reference, kept in
                /// document order. The list is initialised, so an item with none gives an empty
                /// list.
                /// </summary>
                [XmlElement("conddatatype")] public List<ConddatatypeElm> Datatypes1 { get; set; } = new List<ConddatatypeElm>();
                [XmlElement("singlevalue")] public List<SinglevalueElm> Singlevalues { get; set; }
            }

            public class ConddatatypeElm
            {
                /// <summary>
                /// Both children are single optional elements and read as null when left out.
                /// </summary>
                [XmlElement("condition")] public ConditionElm Condition { get; set; }
                [XmlElement("datatyperef")] public DatatyperefElm Datatyperef { get; set; }
            }
        }

        public class DemoElm
        {
            [XmlElement("uielements")] public UielementsElm Uielements { get; set; }

            public class UielementsElm
            {
                [XmlElement("uielement")] public List<UielementElm> Uielements { get; set; } = new List<UielementElm>();
            }

            public class UielementElm
            {
                /// <summary>
                /// Plain text, not an enum, so any type string is accepted, including ones outside
                /// the four listed in the example.
                /// </summary>
                [XmlAttribute("type")] public string Type { get; set; }
                [XmlAttribute("title")] public string Title { get; set; }
                [XmlElement("xaxis")] public AxisElm Xaxis { get; set; }
                [XmlElement("yaxis")] public AxisElm Yaxis { get; set; }
                /// <summary>
                /// Initialised, so an element with no &lt;input&gt; gives an empty list.
                /// </summary>
                [XmlElement("input")] public List<InputElm> Inputs { get; set; } = new List<InputElm>();
            }

            /// <summary>An axis; only the Y axis lists series.</summary>
            public class AxisElm
            {
                [XmlAttribute("title")] public string Title { get; set; }
                /// <summary>
                /// Both axes use AxisElm, so &lt;series&gt; under &lt;xaxis&gt; would fill this
                /// list too.
                /// </summary>
                [XmlElement("series")] public List<SeriesElm> Seriess { get; set; } = new List<SeriesElm>();
            }

            public class SeriesElm
            {
                /// <summary>
                /// Holds a data item's id as text, like temp in the example above.
                /// </summary>
                [XmlAttribute("val")] public string Val { get; set; }
                [XmlAttribute("title")] public string Title { get; set; }
                [XmlIgnore] public double? Rangemin { get; set; }
                /// <summary>
                /// Each end is optional on its own, so a series with only rangemin gets a null
                /// Rangemax.
                /// </summary>
                [XmlAttribute("rangemin")] public string RangeminText { get => Num.Text(Rangemin); set => Rangemin = Num.Parse<double>(value); }
                [XmlIgnore] public double? Rangemax { get; set; }
                [XmlAttribute("rangemax")] public string RangemaxText { get => Num.Text(Rangemax); set => Rangemax = Num.Parse<double>(value); }
            }

            public class InputElm
            {
                [XmlAttribute("val")] public string Val { get; set; }
                /// <summary>
                /// numstates is a plain int and reads 0 when absent.
                /// </summary>
                [XmlAttribute("numstates")] public int Numstates { get; set; }
                /// <summary>
                /// states stays raw text such as '0:Red;1:Green' and is not split here.
                /// </summary>
                [XmlAttribute("states")] public string States { get; set; }
            }
        }
    }

    /// <summary>Text form of the optional numbers above (invariant culture; empty or missing = null).</summary>
    internal static class Num
    {
        /// <summary>
        /// Formats with the invariant culture, so 0.5 is written as '0.5' whatever the machine's
        /// locale. A null value gives null, and XmlSerializer then leaves the attribute out.
        /// </summary>
        public static string Text<T>(T? value) where T : struct, IFormattable
            => value?.ToString(null, CultureInfo.InvariantCulture);

        /// <summary>
        /// The static abstract IParsable&lt;T&gt;.Parse lets one method serve byte, int and double.
        /// Blank text gives null; other text is trimmed and then parsed, and bad input throws, for
        /// example 'abc' raises FormatException.
        /// </summary>
        public static T? Parse<T>(string text) where T : struct, IParsable<T>
            => string.IsNullOrWhiteSpace(text) ? null : T.Parse(text.Trim(), CultureInfo.InvariantCulture);
    }
}
