// Stand-in for the Liquid XML runtime (LiquidTechnologies.XmlObjects, not served by any package registry): reads an
// XML file into the generated classes. Hands on to System.Xml.Serialization.XmlSerializer, so the classes only need
// ordinary [XmlRoot]/[XmlElement]/[XmlAttribute] attributes. Problems are reported through LxReaderSettings.ErrorHandler:
// unknown elements and attributes as Error, other unexpected nodes (e.g. stray text) as Warning, and a file that cannot
// be read into T (malformed XML, a value of the wrong type) as Terminal; after a Terminal report the read always ends
// with an LxSerializationException, whether or not the handler threw one itself.
using System.Runtime.ExceptionServices;
using System.Xml;
using System.Xml.Serialization;

namespace LiquidTechnologies.XmlObjects
{
   public enum LxErrorSeverity { Warning, Error, Terminal }

   public enum LxErrorCode { None, UnknownElement, UnknownAttribute, UnexpectedNode, InvalidXml }

   public delegate void LxErrorHandler(string message, LxErrorSeverity severity, LxErrorCode errorCode, TextLocation location, object targetObject);

   /// <summary>Line and column in the XML file (1-based; 0 when unknown).</summary>
   public class TextLocation
   {
      public TextLocation(int lineNumber, int linePosition)
      {
         LineNumber = lineNumber;
         LinePosition = linePosition;
      } // TextLocation()

      public int LineNumber { get; }
      public int LinePosition { get; }

      public override string ToString() => $"({LineNumber},{LinePosition})"; // ToString()
   } // public class TextLocation

   public class LxReaderSettings
   {
      /// <summary>Called for every problem found; may throw to stop the read. Null: problems below Terminal are ignored.</summary>
      public LxErrorHandler ErrorHandler { get; set; }
   } // public class LxReaderSettings

   public class LxSerializationException : Exception
   {
      public LxSerializationException(string message, LxErrorSeverity severity, LxErrorCode errorCode, TextLocation location, object targetObject)
         : base(message)
      {
         Severity = severity;
         ErrorCode = errorCode;
         Location = location;
         TargetObject = targetObject;
      } // LxSerializationException()

      public LxErrorSeverity Severity { get; }
      public LxErrorCode ErrorCode { get; }
      public TextLocation Location { get; }
      public object TargetObject { get; }
   } // public class LxSerializationException

   public class LxSerializer<T>
   {
      private const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";

      public T Deserialize(string path, LxReaderSettings settings)
      {
         var handler = settings?.ErrorHandler;
         var serializer = new XmlSerializer(typeof(T));
         serializer.UnknownNode += (sender, e) =>
         {
            if (e.NamespaceURI == XsiNamespace)
            {
               return;                          // xsi:schemaLocation and the like are not data
            }
            bool element = e.NodeType == XmlNodeType.Element;
            bool attribute = e.NodeType == XmlNodeType.Attribute;
            var code = element ? LxErrorCode.UnknownElement : attribute ? LxErrorCode.UnknownAttribute : LxErrorCode.UnexpectedNode;
            var severity = element || attribute ? LxErrorSeverity.Error : LxErrorSeverity.Warning;
            handler?.Invoke($"Unexpected {e.NodeType} '{e.Name}'", severity, code, new TextLocation(e.LineNumber, e.LinePosition), e.ObjectBeingDeserialized);
         };

         using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
         try
         {
            return (T)serializer.Deserialize(reader);
         }
         catch (Exception ex) when (ex is InvalidOperationException || ex is XmlException)
         {
            // XmlSerializer wraps everything thrown while reading, the handler's own exceptions included.
            if (ex.InnerException is LxSerializationException thrownByHandler)
            {
               ExceptionDispatchInfo.Capture(thrownByHandler).Throw();
            }
            var cause = ex is XmlException ? ex : ex.InnerException ?? ex;
            var info = reader as IXmlLineInfo;
            var location = cause is XmlException xe ? new TextLocation(xe.LineNumber, xe.LinePosition)
                                                    : new TextLocation(info?.LineNumber ?? 0, info?.LinePosition ?? 0);
            string message = $"{path}: {cause.Message}";
            handler?.Invoke(message, LxErrorSeverity.Terminal, LxErrorCode.InvalidXml, location, null);
            throw new LxSerializationException(message, LxErrorSeverity.Terminal, LxErrorCode.InvalidXml, location, null);
         }
      } // Deserialize()
   } // public class LxSerializer<T>
} // namespace LiquidTechnologies.XmlObjects
