/*
 * Runs the client side of SASL login as a small state machine. On a features list with mechanisms,
 * it picks a mechanism both sides support and sends the first auth message. It answers each
 * challenge through the same processor, and on success it lets the processor see the server's
 * final data before throwing ResetStreamException. currentAuth and hostname are set in the first
 * step and reused by the later ones, which is why challenges and success are accepted only in the
 * Requested state. A failure message in any state resets the state to None and throws
 * SASLException.
 */
using System;
using System.Linq;
using System.Reflection;
using XMPPLib.auth;
using XMPPLib.common;
using XMPPLib.messages;

namespace XMPPLib.states
{
    class StateSASLClient : StateIdle
    {
        public enum SASLState
        {
            None,
            Requested,
            Authenticated
        }

        public SASLState saslstate = SASLState.None;

        AuthMethodProcessor currentAuth;

        string hostname;

        public override bool ExecuteState(Message message, XMPPClient client)
        {
            var features = message as MessageStreamFeatures;
            if (features != null && features.SASLMechanisms != null && features.SASLMechanisms.Mechanisms != null && saslstate == SASLState.None)
            {
                // The first mechanism in the server's order that a processor here implements.
                var processors = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsSubclassOf(typeof(AuthMethodProcessor)) && !t.IsAbstract)
                    .Select(t => (AuthMethodProcessor)Activator.CreateInstance(t)).ToList();
                // Every concrete AuthMethodProcessor subclass is created through Activator, so
                // each needs a parameterless constructor. If the server offers "SCRAM-SHA-1",
                // "PLAIN" and only PLAIN has a processor here, PLAIN is picked.
                string mechanism = features.SASLMechanisms.Mechanisms.FirstOrDefault(m => processors.Any(p => p.GetAuthTypes().Contains(m)));
                if (mechanism == null) throw new UnauthorizedAccessException("Unable to find an authentication method that satisfies both client and server.");

                // If several processors list the mechanism, the first in type order is used.
                currentAuth = processors.First(p => p.GetAuthTypes().Contains(mechanism));
                hostname = features.SASLMechanisms.Hostname;
                // Calling Challenge with null data and false produces the initial response sent
                // with the auth message.
                client.stream.Write(new MessageSASLAuth() { Mechanism = mechanism, Text = currentAuth.Challenge(null, client, hostname, false) });
                saslstate = SASLState.Requested;
                return true;
            }
            if (message is MessageSASLChallenge && saslstate == SASLState.Requested)
            {
                client.stream.Write(new MessageSASLResponse() { Text = currentAuth.Challenge((message as MessageSASLChallenge).Text, client, hostname, false) });
                return true;
            }
            if (message is MessageSASLSuccess && saslstate == SASLState.Requested)
            {
                // The final call, with true, lets the processor check the success data; if it
                // throws, the state never reaches Authenticated.
                currentAuth.Challenge((message as MessageSASLSuccess).Text, client, hostname, true);
                saslstate = SASLState.Authenticated;
                throw new ResetStreamException();
            }
            if (message is MessageSASLFailure)
            {
                // The state is reset first, so a later features message can start a new attempt
                // once the exception has been handled.
                saslstate = SASLState.None;
                throw new SASLException((MessageSASLFailure)message);
            }
            return false;
        }
    }
}
