using System.Xml.Linq;

namespace XMPPLib.messages
{
    /// <summary>
    /// compress (XEP-0138): the client's choice of method.
    /// </summary>
    public class MessageCompress : Message
    {
        public string Method;

        public override XElement ToXml()
        {
            return new XElement(NsCompress + "compress", new XElement(NsCompress + "method", Method));
        }

        public override void FromXml(XElement element)
        {
            Method = (string)element.Element(NsCompress + "method");
        }
    }

    /// <summary>
    /// compressed: both sides compress from the next byte on.
    /// </summary>
    public class MessageCompressed : Message
    {
        public override XElement ToXml()
        {
            return new XElement(NsCompress + "compressed");
        }
    }

    /// <summary>
    /// failure (compression namespace); a condition received that is not listed reads as SetupFailed.
    /// </summary>
    public class MessageCompressFailure : Message
    {
        public enum CompressErrorSummarys
        {
            SetupFailed,
            UnsupportedMethod
        }

        public CompressErrorSummarys ErrorSummary;

        public override XElement ToXml()
        {
            return new XElement(NsCompress + "failure", new XElement(NsCompress + ToXmlName(ErrorSummary)));
        }

        public override void FromXml(XElement element)
        {
            ErrorSummary = FromXmlName(FirstChildName(element, NsCompress), CompressErrorSummarys.SetupFailed);
        }
    }
}
