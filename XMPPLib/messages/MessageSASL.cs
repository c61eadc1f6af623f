using System.Xml.Linq;

namespace XMPPLib.messages
{
    // Text is carried as the mechanism's processor produces it; an empty element is null text.

    /// <summary>
    /// auth: the chosen mechanism and the initial response.
    /// </summary>
    public class MessageSASLAuth : Message
    {
        public string Mechanism;
        public string Text;

        public override XElement ToXml()
        {
            return new XElement(NsSASL + "auth", new XAttribute("mechanism", Mechanism), Text);
        }

        public override void FromXml(XElement element)
        {
            Mechanism = (string)element.Attribute("mechanism");
            Text = TextOrNull(element);
        }
    }

    public class MessageSASLChallenge : Message
    {
        public string Text;

        public override XElement ToXml()
        {
            return new XElement(NsSASL + "challenge", Text);
        }

        public override void FromXml(XElement element)
        {
            Text = TextOrNull(element);
        }
    }

    public class MessageSASLResponse : Message
    {
        public string Text;

        public override XElement ToXml()
        {
            return new XElement(NsSASL + "response", Text);
        }

        public override void FromXml(XElement element)
        {
            Text = TextOrNull(element);
        }
    }

    /// <summary>
    /// success, with the mechanism's additional data if any.
    /// </summary>
    public class MessageSASLSuccess : Message
    {
        public string Text;

        public override XElement ToXml()
        {
            return new XElement(NsSASL + "success", Text);
        }

        public override void FromXml(XElement element)
        {
            Text = TextOrNull(element);
        }
    }

    public class MessageSASLAbort : Message
    {
        public override XElement ToXml()
        {
            return new XElement(NsSASL + "abort");
        }
    }

    /// <summary>
    /// failure (SASL namespace); a condition received that is not listed reads as NotAuthorized.
    /// </summary>
    public class MessageSASLFailure : Message
    {
        public enum SASLErrorSummarys
        {
            Aborted,
            NotAuthorized
        }

        public SASLErrorSummarys ErrorSummary = SASLErrorSummarys.NotAuthorized;

        public override XElement ToXml()
        {
            return new XElement(NsSASL + "failure", new XElement(NsSASL + ToXmlName(ErrorSummary)));
        }

        public override void FromXml(XElement element)
        {
            ErrorSummary = FromXmlName(FirstChildName(element, NsSASL), SASLErrorSummarys.NotAuthorized);
        }
    }
}
