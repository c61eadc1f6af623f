using System;

namespace LPRCore
{
    /// <summary>
    /// The receiving end of a connection: the delegate an OutputPin calls.
    /// </summary>
    public class InputPin
    {
        public readonly Delegate Handler;
        public InputPin(Delegate Handler)
        {
            this.Handler = Handler;
        }
    }
}
