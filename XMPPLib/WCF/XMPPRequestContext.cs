/*
 * Declares an internal class with no state and only an empty parameterless constructor.
 */
using System.ServiceModel.Channels;

namespace XMPPLib.WCF
{
    class XMPPRequestContext
    {
        public XMPPRequestContext()
        {
        }
    }
}
