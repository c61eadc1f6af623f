using System;
using System.Linq;
using System.Reflection;

namespace LPRCore
{
    /// <summary>
    /// The sending end of connections: Invoke calls every connected InputPin whose parameters
    /// can take the arguments, through Delegate.DynamicInvoke, and skips the others.
    /// </summary>
    public class OutputPin
    {
        private InputPin[] iConnections = new InputPin[0];

        public void Connect(InputPin pin)
        {
            lock (this)
            {
                iConnections = iConnections.Concat(new[] { pin }).ToArray();
            }
        }

        /// <summary>
        /// An exception thrown by a handler comes out as a TargetInvocationException.
        /// </summary>
        public void Invoke(params object[] args)
        {
            foreach (var pin in iConnections)
            {
                if (Accepts(pin.Handler.Method.GetParameters(), args))
                {
                    pin.Handler.DynamicInvoke(args);
                }
            }
        }

        private static bool Accepts(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length)
            {
                return false;
            }
            for (int i = 0; i < args.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (args[i] == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(args[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
