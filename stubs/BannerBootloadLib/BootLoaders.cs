// Stand-in for the outside bootloader library BannerBootloadLib (not served by any package registry): the list of
// known bootloaders, read from Bootload/BootLoaders.xml with System.Xml. Layout (numbers decimal or 0x hex):
//
//   <bootloaders>
//     <bootloader partnumber="0x000C7101"      signature the bootloader reports (CMD_READ_SIGNATURE, 4 bytes LE) = key
//                 blocksize="128"              bytes in one firmware/EEPROM block
//                 firmwaresize="32768" minfwaddress="0"
//                 eepsize="1024" mineepaddress="0" maxeepaddress="1024"
//                 hexversionblock="255" hexversionindex="120" hexversionformat="Numerical"
//                 eepromversionblock="0" eepromversionindex="5" eepromversionformat="Numerical"
//                 eeprompartnumberbytes="4" isframeworksoftware="false" />
//   </bootloaders>
//
// partnumber and blocksize are required (not 0); the other attributes default to 0, Numerical and false. Key 0 is
// always a built-in dummy (PartNumber 0, Blocksize 1 so callers that divide by it do not fail). A load problem does
// not throw: the first one is kept in ExceptionsCaughtOnLoad and the entries read so far stay usable.
using System.Globalization;
using System.Xml;

namespace BannerBootloadLib
{
   public enum VersionFormat { Numerical, ASCII }

   public class BootLoaderInformation
   {
      public int PartNumber { get; internal set; }
      public int Blocksize { get; internal set; }
      public int FirmwareSize { get; internal set; }
      public int MinFWAddress { get; internal set; }
      public int EEPSize { get; internal set; }
      public int MinEEPAddress { get; internal set; }
      public int MaxEEPAddress { get; internal set; }
      public int HexVersionBlock { get; internal set; }
      public int HexVersionIndex { get; internal set; }
      public VersionFormat HexVersionFormat { get; internal set; }
      public int EEPROMVersionBlock { get; internal set; }
      public int EEPROMVersionIndex { get; internal set; }
      public VersionFormat EEPROMVersionFormat { get; internal set; }
      public int EEPROMPartNumberBytes { get; internal set; }
      public bool IsFrameworkSoftware { get; internal set; }
   } // public class BootLoaderInformation

   public class XMLToBootLoaders
   {
      public XMLToBootLoaders(string path)
      {
         BootLoaders = new Dictionary<int, BootLoaderInformation> { [0] = new BootLoaderInformation { Blocksize = 1 } };
         try
         {
            var doc = new XmlDocument();
            doc.Load(path);
            var root = doc.DocumentElement;
            if (root == null || root.Name != "bootloaders")
            {
               throw new FormatException($"{path}: root element must be <bootloaders>");
            }
            foreach (XmlElement elm in root.GetElementsByTagName("bootloader"))
            {
               var info = Read(elm);
               if (BootLoaders.ContainsKey(info.PartNumber))
               {
                  throw new FormatException($"{path}: partnumber {info.PartNumber} is listed twice (or is 0)");
               }
               BootLoaders.Add(info.PartNumber, info);
            }
         }
         catch (Exception ex)
         {
            ExceptionsCaughtOnLoad = ex;
         }
      } // XMLToBootLoaders()

      public Dictionary<int, BootLoaderInformation> BootLoaders { get; }
      public Exception ExceptionsCaughtOnLoad { get; }

      private static BootLoaderInformation Read(XmlElement elm)
      {
         var info = new BootLoaderInformation
         {
            PartNumber = Int(elm, "partnumber", true),
            Blocksize = Int(elm, "blocksize", true),
            FirmwareSize = Int(elm, "firmwaresize"),
            MinFWAddress = Int(elm, "minfwaddress"),
            EEPSize = Int(elm, "eepsize"),
            MinEEPAddress = Int(elm, "mineepaddress"),
            MaxEEPAddress = Int(elm, "maxeepaddress"),
            HexVersionBlock = Int(elm, "hexversionblock"),
            HexVersionIndex = Int(elm, "hexversionindex"),
            HexVersionFormat = Format(elm, "hexversionformat"),
            EEPROMVersionBlock = Int(elm, "eepromversionblock"),
            EEPROMVersionIndex = Int(elm, "eepromversionindex"),
            EEPROMVersionFormat = Format(elm, "eepromversionformat"),
            EEPROMPartNumberBytes = Int(elm, "eeprompartnumberbytes"),
            IsFrameworkSoftware = elm.HasAttribute("isframeworksoftware") && XmlConvert.ToBoolean(elm.GetAttribute("isframeworksoftware")),
         };
         return info;
      } // Read()

      private static int Int(XmlElement elm, string name, bool required = false)
      {
         string text = elm.GetAttribute(name).Trim();
         if (text.Length == 0)
         {
            return required ? throw new FormatException($"<bootloader> needs {name}") : 0;
         }
         int value = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
         return (required && value == 0) ? throw new FormatException($"<bootloader> {name} must not be 0") : value;
      } // Int()

      private static VersionFormat Format(XmlElement elm, string name)
      {
         string text = elm.GetAttribute(name);
         return text.Length == 0 ? VersionFormat.Numerical : Enum.Parse<VersionFormat>(text, true);
      } // Format()
   } // public class XMLToBootLoaders
} // namespace BannerBootloadLib
