/*
 * Runs SASL authentication on the server. The constructor finds AuthMethodProcessor subclasses in
 * this assembly whose AuthMethodAttribute names an allowed method and creates one of each. An auth
 * message picks the first cached processor that offers the requested mechanism and runs its first
 * challenge step. Response messages continue with that same processor until it reports the end.
 * Success writes the final text and throws ResetStreamException. An abort resets the state and
 * throws SASLException.
 */
using System.Linq;
using XMPPLib.auth;
using XMPPLib.messages;
using XMPPLib.common;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace XMPPLib.states
{
    internal class StateSASLServer : StateIdle
    {
        public enum SASLState
        {
            None,
            Requested,
            Authenticated
        }

        public SASLState saslstate = SASLState.None;

        List<AuthMethodProcessor> AuthMethodsCache;

        public XMPPServer Server;

        public X509Certificate ClientCertificateUsed;

        /// <summary>
        /// This holds the processor between the auth message and the responses that follow it.
        /// </summary>
        AuthMethodProcessor currentAuth; //store started auth processors

        public StateSASLServer(XMPPServer server)
        {
            Server = server;
            AuthMethodsCache = new List<AuthMethodProcessor>();
            // The cache follows the order of AuthMethodsAllowed, and that order decides which
            // processor wins when several offer the same mechanism. A method listed twice adds its
            // processor twice.
            foreach (var method in server.AuthMethodsAllowed)
            {
                foreach (var type in Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsSubclassOf(typeof(AuthMethodProcessor))))
                {
                    foreach (AuthMethodAttribute att in type.GetCustomAttributes(typeof(AuthMethodAttribute), false))
                    {
                        if (method == att.Method)
                        {
                            try
                            {
                                // A type that cannot be created, for example one without a
                                // parameterless constructor, is left out silently.
                                AuthMethodsCache.Add((AuthMethodProcessor)Activator.CreateInstance(type));
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
        }

        public override bool ExecuteState(Message message, XMPPClient client)
        {
            // Only completed authentication blocks a new auth message. A second auth sent while
            // Requested replaces currentAuth and starts the exchange over.
            if (message is MessageSASLAuth && saslstate != SASLState.Authenticated)
            {
                currentAuth = AuthMethodsCache.Where(x => x.GetAuthTypes().Any(a => (message as MessageSASLAuth).Mechanism == a)).FirstOrDefault();

                // No failure message is written in this case; the exception alone ends processing.
                if (currentAuth == null) throw new UnauthorizedAccessException("Unable to find an authentication method that satisfies both client and server.");

                string challenge;
                bool end;
                try
                {
                    challenge = currentAuth.ChallengeResponse((message as MessageSASLAuth).Text, client, Server, ClientCertificateUsed, out end);
                }
                catch (UnauthorizedAccessException)
                {
                    client.stream.Write(new MessageSASLFailure());
                    throw;
                }
                if (end)
                {
                    // On the last step the processor's text rides on the success message instead
                    // of a further challenge.
                    client.stream.Write(new MessageSASLSuccess { Text = challenge });
                    saslstate = SASLState.Authenticated;
                    throw new ResetStreamException();
                }
                else
                {
                    var m = new MessageSASLChallenge();
                    m.Text = challenge;
                    client.stream.Write(m);
                    // Requested is what allows the response branch below to run.
                    saslstate = SASLState.Requested;
                    return true;
                }
            }
            else if (message is MessageSASLResponse)
            {
                // A response is accepted only while an exchange is in progress, that is, only in
                // Requested.
                if (saslstate == SASLState.Authenticated)
                {
                    throw new InvalidOperationException("Attempt to re-establish authentication.");
                }
                else if (saslstate == SASLState.None)
                {
                    throw new InvalidOperationException("Authentication was not requested.");
                }

                string challenge;
                bool end;
                try
                {
                    challenge = currentAuth.ChallengeResponse((message as MessageSASLResponse).Text, client, Server, ClientCertificateUsed, out end);
                }
                catch (UnauthorizedAccessException)
                {
                    client.stream.Write(new MessageSASLFailure());
                    throw;
                }
                if (end)
                {
                    client.stream.Write(new MessageSASLSuccess { Text = challenge });
                    saslstate = SASLState.Authenticated;
                    throw new ResetStreamException();
                }
                else
                {
                    var m = new MessageSASLChallenge();
                    m.Text = challenge;
                    client.stream.Write(m);
                    return true;
                }
            }
            else if (message is MessageSASLAbort)
            {
                // Resetting to None makes later responses fail the not-requested check until a new
                // auth message arrives.
                saslstate = SASLState.None;
                throw new SASLException(new MessageSASLFailure { ErrorSummary = MessageSASLFailure.SASLErrorSummarys.Aborted });
            }
            return false;
        }
    }
}
