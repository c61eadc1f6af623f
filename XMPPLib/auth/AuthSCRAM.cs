/*
 * Implements SCRAM-SHA-1 for both roles, building and parsing the comma-separated messages with
 * the nested Message classes. As a client, Challenge runs three times in order: with a null
 * challenge to produce the client-first message, with the server-first message to produce the
 * client-final message carrying the proof, and with complete set to check the server-final
 * signature. As a server, ChallengeResponse runs twice, first with the client-first message and
 * then with the client-final message. Both roles keep AuthMessage and keys in instance fields
 * between calls, so an instance serves a single exchange and the calls must not be reordered.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace XMPPLib.auth
{
    [AuthMethod(AuthMethods.SCRAM_SHA_1,
        ClientAuthCredentialTypes = new[] { typeof(common.XMPPCredentialPlain), typeof(common.XMPPCredentialClientHashSCRAM), typeof(common.XMPPCredentialClientKeysSCRAM) },
        ServerAuthCredentialTypes = new[] { typeof(common.XMPPCredentialPlain), typeof(common.XMPPCredentialServerHashSCRAM), typeof(common.XMPPCredentialServerKeysSCRAM) })]
    class AuthSCRAM : AuthMethodProcessor
    {
        // Built from client-first-bare, server-first and client-final-without-proof, joined by
        // commas, and signed once complete. On the server, null marks the first call.
        private string AuthMessage;
        // Credentials fetched on the first client call; their concrete type decides how ClientKey
        // and ServerKey are obtained.
        private common.XMPPCredential clientcreds;
        // ServerKey, kept from an earlier step so the server signature can be computed or checked
        // at the end.
        private byte[] serverkey;
        // StoredKey, the hash of ClientKey, which the server uses to verify the client's proof.
        private byte[] serverstoredkey;

        // SHA-1 instance that turns ClientKey into StoredKey.
        private readonly HashAlgorithm hash = new SHA1CryptoServiceProvider();
        // Shared random source for nonces and generated salts.
        private static readonly RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();

        public override string Challenge(string challenge, XMPPClient client, string hostname, bool complete)
        {
            if (challenge == null && !complete)
            {
                clientcreds = client.DoCredentialsRequest(this);
                ClientFirstMessage clientfirst = new ClientFirstMessage()
                {
                    gs2_cbind_flag = ClientFirstMessage.gs2_cbind_flag_type.n,
                    username = clientcreds.Username,
                    nonce = RandomPrintableASCII(24)
                };
                
                // The bare form, without the GS2 header, starts AuthMessage; the trailing comma
                // separates it from the server-first message appended next.
                AuthMessage = clientfirst.ToStringBare() + ",";
                return clientfirst.ToString();
            }
            else if (!complete)
            {
                ServerFirstMessage serverfirst = ServerFirstMessage.Parse(challenge);
                // The server-first part is re-serialized from the parsed fields rather than kept
                // as received.
                AuthMessage += serverfirst.ToString() + ",";

                ClientFinalMessage clientfinal = new ClientFinalMessage();
                // The final message echoes the combined nonce the server sent.
                clientfinal.nonce = serverfirst.nonce;
                // The GS2 header of the first message: no channel binding, no authzid.
                clientfinal.channel_binding = Encoding.UTF8.GetBytes("n,,");
                AuthMessage += clientfinal.ToStringBare();

                byte[] ClientKey;
                byte[] StoredKey;
                byte[] ClientSignature;

                // A plain password is salted and stretched with Hi, using the server's salt and
                // iteration count. HMAC of the result over the fixed labels yields ClientKey and
                // ServerKey.
                if (clientcreds is common.XMPPCredentialPlain)
                {
                    using (HMACSHA1 hmac = new HMACSHA1(Hi(Encoding.UTF8.GetBytes(((common.XMPPCredentialPlain)clientcreds).Password), serverfirst.salt, serverfirst.iteration_count)))
                    {
                        ClientKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("Client Key"));
                        serverkey = hmac.ComputeHash(Encoding.UTF8.GetBytes("Server Key"));
                    }

                    StoredKey = hash.ComputeHash(ClientKey);
                    using (HMACSHA1 hmac = new HMACSHA1(StoredKey))
                        ClientSignature = hmac.ComputeHash(Encoding.UTF8.GetBytes(AuthMessage));
                }
                else if (clientcreds is common.XMPPCredentialHash)
                {
                    // A stored hash is used directly as the salted password and skips Hi. The
                    // proof can only match if that hash was made with the salt and count the
                    // server sends.
                    using (HMACSHA1 hmac = new HMACSHA1(((common.XMPPCredentialHash)clientcreds).PasswordHash))
                    {
                        ClientKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("Client Key"));
                        serverkey = hmac.ComputeHash(Encoding.UTF8.GetBytes("Server Key"));
                    }

                    StoredKey = hash.ComputeHash(ClientKey);
                    using (HMACSHA1 hmac = new HMACSHA1(StoredKey))
                        ClientSignature = hmac.ComputeHash(Encoding.UTF8.GetBytes(AuthMessage));
                }
                else if (clientcreds is common.XMPPCredentialClientKeysSCRAM)
                {
                    // Precomputed keys skip all derivation; only StoredKey and the signature
                    // depend on this exchange.
                    ClientKey = ((common.XMPPCredentialClientKeysSCRAM)clientcreds).ClientKey;
                    serverkey = ((common.XMPPCredentialClientKeysSCRAM)clientcreds).ServerKey;

                    StoredKey = hash.ComputeHash(ClientKey);
                    using (HMACSHA1 hmac = new HMACSHA1(StoredKey))
                        ClientSignature = hmac.ComputeHash(Encoding.UTF8.GetBytes(AuthMessage));
                }
                else
                    throw new UnauthorizedAccessException("Client does not have the correct authentication credentials.");

                // ClientProof is ClientKey XOR ClientSignature. The server recomputes
                // ClientSignature from StoredKey and XORs again to recover ClientKey. All three
                // are 20-byte SHA-1 outputs.
                byte[] ClientProof = new byte[StoredKey.Length];
                for (int i = 0; i < ClientProof.Length; i++)
                    ClientProof[i] = (byte)(ClientKey[i] ^ ClientSignature[i]);
                clientfinal.proof = ClientProof;

                return clientfinal.ToString();
            }
            else
            {
                // Final client step: the server-final message carries either a verifier or an
                // error.
                ServerFinalMessage final = ServerFinalMessage.Parse(challenge);

                byte[] ServerSignature;
                using (HMACSHA1 hmac = new HMACSHA1(serverkey))
                    ServerSignature = hmac.ComputeHash(Encoding.UTF8.GetBytes(AuthMessage));

                // The verifier must equal HMAC(ServerKey, AuthMessage). An error reply is reported
                // through its text, for example "Server error: e=invalid-proof".
                if (final.verifier == null || !final.verifier.SequenceEqual(ServerSignature))
                    throw new UnauthorizedAccessException(final.verifier == null ? "Server error: " + final : "The server's signature does not match.");

                return null;
            }            
        }

        public override string ChallengeResponse(string response, XMPPClient client, XMPPServer server, System.Security.Cryptography.X509Certificates.X509Certificate clientcert, out bool complete)
        {
            // Null AuthMessage means the first server step; after it, AuthMessage holds
            // client-first-bare and server-first.
            if (AuthMessage == null)
            {
                ClientFirstMessage clientfirst = ClientFirstMessage.Parse(response);
                AuthMessage = clientfirst.ToStringBare() + ",";

                // realm is never assigned, so the validator always receives a null Realm.
                string realm = null;

                // The validator is given only the identity; the credential type it returns picks
                // the branch below.
                common.XMPPCredential servercreds = client.DoCredentialsValidate(GetServerAuthCredentialTypes(AuthMethods.SCRAM_SHA_1), new common.XMPPCredential()
                {
                    Username = clientfirst.username,
                    Realm = realm,
                    AuthzID = clientfirst.authzid
                });

                byte[] salt;
                // Applies only to plain passwords; stored hashes and keys bring their own count.
                int iteration_count = 4096;
                if (servercreds is common.XMPPCredentialServerHashSCRAM)
                {
                    // The stored hash is the salted password, so both keys come from HMAC over the
                    // fixed labels, as on the client.
                    byte[] SaltedPassword = ((common.XMPPCredentialServerHashSCRAM)servercreds).PasswordHash;
                    // A missing salt is sent as an empty one.
                    salt = ((common.XMPPCredentialServerHashSCRAM)servercreds).Salt ?? new byte[0];
                    iteration_count = ((common.XMPPCredentialServerHashSCRAM)servercreds).IterationCount;

                    using (HMACSHA1 hmac = new HMACSHA1(SaltedPassword))
                    {
                        byte[] ClientKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("Client Key"));
                        serverstoredkey = hash.ComputeHash(ClientKey);
                        serverkey = hmac.ComputeHash(Encoding.UTF8.GetBytes("Server Key"));
                    }
                }
                else if (servercreds is common.XMPPCredentialServerKeysSCRAM)
                {
                    salt = ((common.XMPPCredentialServerKeysSCRAM)servercreds).Salt ?? new byte[0];
                    iteration_count = ((common.XMPPCredentialServerKeysSCRAM)servercreds).IterationCount;

                    serverstoredkey = ((common.XMPPCredentialServerKeysSCRAM)servercreds).StoredKey;
                    serverkey = ((common.XMPPCredentialServerKeysSCRAM)servercreds).ServerKey;
                }
                else if (servercreds is common.XMPPCredentialPlain)
                {
                    // A plain password gets a fresh 64-byte random salt for each exchange and 4096
                    // iterations, so the client must run Hi on every login.
                    salt = new byte[64];
                    rand.GetBytes(salt);

                    using (HMACSHA1 hmac = new HMACSHA1(Hi(Encoding.UTF8.GetBytes(((common.XMPPCredentialPlain)servercreds).Password), salt, iteration_count)))
                    {
                        byte[] ClientKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("Client Key"));
                        serverstoredkey = hash.ComputeHash(ClientKey);
                        serverkey = hmac.ComputeHash(Encoding.UTF8.GetBytes("Server Key"));
                    }
                }
                else
                    throw new UnauthorizedAccessException("Server does not have the correct authentication credentials.");

                ServerFirstMessage serverfirst = new ServerFirstMessage();
                serverfirst.salt = salt;
                serverfirst.iteration_count = iteration_count;
                // The server nonce extends the client's nonce with 24 more random characters.
                serverfirst.nonce = clientfirst.nonce + RandomPrintableASCII(24);

                // AuthMessage now ends with a comma, ready for the client-final-without-proof
                // part.
                AuthMessage += serverfirst.ToString() + ",";
                complete = false;
                return serverfirst.ToString();
            }
            else
            {
                ClientFinalMessage final = ClientFinalMessage.Parse(response);
                // Rebuilt from the parsed fields without the proof, so it matches what the client
                // signed when both encode the fields the same way.
                AuthMessage += final.ToStringBare();

                byte[] ClientSignature;
                using (HMACSHA1 hmac = new HMACSHA1(serverstoredkey))
                    ClientSignature = hmac.ComputeHash(Encoding.UTF8.GetBytes(AuthMessage));

                // Recovers ClientKey by XOR with the proof; the login proceeds only if its hash
                // equals StoredKey.
                byte[] ClientKey = new byte[ClientSignature.Length];
                for (int i = 0; i < ClientKey.Length; i++)
                    ClientKey[i] = (byte)(ClientSignature[i] ^ final.proof[i]);

                if (!serverstoredkey.SequenceEqual(hash.ComputeHash(ClientKey)))
                    throw new UnauthorizedAccessException();

                // The server signs the same AuthMessage with ServerKey; the client checks this as
                // the verifier.
                byte[] ServerSignature;
                using (HMACSHA1 hmac = new HMACSHA1(serverkey))
                    ServerSignature = hmac.ComputeHash(Encoding.UTF8.GetBytes(AuthMessage));

                ServerFinalMessage serverfinal = new ServerFinalMessage();
                serverfinal.verifier = ServerSignature;
                complete = true;
                return serverfinal.ToString();
            }
        }

        // Builds a nonce from printable ASCII with no commas, since commas separate message
        // fields. For example, byte 10 gives 43 '+', byte 11 gives 44, which shifts to 45 '-', and
        // byte 255 gives 106, which shifts to 107 'k'. Results span 33 to 43 and 45 to 124.
        private static string RandomPrintableASCII(int length)
        {
            byte[] bytes = new byte[length];
            rand.GetBytes(bytes);

            char[] ret = new char[length];
            for (int i = 0; i < length; i++)
            {
                //Offset to printable ASCII starting at 0x21.
                int x = 33 + bytes[i] % 91;

                //Printable ASCII minus ',' (0x2c).
                if (x >= 44)
                    x++;

                ret[i] = (char)x;
            }

            return new string(ret);
        }

        // Salt-and-stretch function. The first round is HMAC(str, salt followed by the big-endian
        // integer 1), and each later round HMACs the previous output. All rounds are XORed into a
        // single 20-byte block, the SHA-1 output size.
        private static byte[] Hi(byte[] str, byte[] salt, int iteration_count)
        {
            byte[] U = new byte[salt.Length + 4];
            Array.Copy(salt, U, salt.Length);
            U[salt.Length] = 0;
            U[salt.Length + 1] = 0;
            U[salt.Length + 2] = 0;
            U[salt.Length + 3] = 1;
            byte[] ret = new byte[20];
            using (HMAC hmac = new HMACSHA1(str))
                for (int i = 0; i < iteration_count; i++)
                {
                    U = hmac.ComputeHash(U);
                    for (int j = 0; j < ret.Length; j++)
                        ret[j] ^= U[j];
                }
            return ret;
        }


        // Escaping helpers for names and authorization ids inside the comma-separated messages.
        private class Message
        {
            protected static string SASLprep(string value)
            {
                // '=' is escaped before ',' so that the '=' in =2C is not escaped again. For
                // example, "a,b=c" becomes "a=2Cb=3Dc".
                return value.Replace("=", "=3D").Replace(",", "=2C");
            }

            protected static string SASLunprep(string value)
            {
                // Any '=' left after removing both escapes is invalid: "a=3Db" unescapes to "a=b",
                // but "a=b" throws.
                if (value.Replace("=2C", string.Empty).Replace("=3D", string.Empty).Contains("="))
                    throw new FormatException("Value must not contain '=' that is not followed by '2C' or '3D'.");
                return value.Replace("=2C", ",").Replace("=3D", "=");
            }
        }

        // The client's opening message. ToString adds the GS2 header (flag, optional channel
        // binding name, authzid); ToStringBare omits the header for use in AuthMessage.
        private class ClientFirstMessage : Message
        {
            public enum gs2_cbind_flag_type
            {
                n, y, p
            }
            public gs2_cbind_flag_type gs2_cbind_flag;
            public string cb_name;
            public string authzid;
            public string username;
            public string nonce;

            public string reserved_mext;

            public override string ToString()
            {
                // With flag n and no authzid this gives "n,,n=user,r=nonce"; the empty field
                // between the commas is the missing authzid.
                return gs2_cbind_flag.ToString() + (gs2_cbind_flag == gs2_cbind_flag_type.p ? ("=" + cb_name) : string.Empty) + ','
                    + (authzid != null ? "a=" + SASLprep(authzid) : string.Empty)
                    + (reserved_mext != null ? ",m=" + reserved_mext : string.Empty)
                    + ",n=" + SASLprep(username) + ",r=" + nonce;
            }

            public string ToStringBare()
            {
                return (authzid != null ? "a=" + SASLprep(authzid) + "," : string.Empty)
                    + (reserved_mext != null ? "m=" + reserved_mext + "," : string.Empty)
                    + "n=" + SASLprep(username) + ",r=" + nonce;
            }

            public static ClientFirstMessage Parse(string input)
            {
                Match m = parser.Match(input);
                if (!m.Success) throw new FormatException();
                // The three alternatives share one group name, so whichever letter matched gives
                // the flag; only p carries a channel binding name.
                ClientFirstMessage ret = new ClientFirstMessage() { gs2_cbind_flag = (gs2_cbind_flag_type)Enum.Parse(typeof(gs2_cbind_flag_type), m.Groups["gs2_cbind_flag"].Value) };
                ret.cb_name = ret.gs2_cbind_flag == gs2_cbind_flag_type.p ? m.Groups["cb_name"].Value : null;
                ret.authzid = m.Groups["authzid"].Success ? SASLunprep(m.Groups["authzid"].Value) : null;
                ret.username = SASLunprep(m.Groups["username"].Value);
                ret.nonce = m.Groups["nonce"].Value;
                ret.reserved_mext = m.Groups["reserved_mext"].Success ? m.Groups["reserved_mext"].Value : null;
                return ret;
            }
            /// <summary>
            /// The pattern accepts extensions after the nonce, but Parse does not store them.
            /// </summary>
            private static Regex parser = new Regex("^((?<gs2_cbind_flag>n)|(?<gs2_cbind_flag>y)|(?<gs2_cbind_flag>p)=(?<cb_name>[^,]*)),(a=(?<authzid>[^,]*))?(,m=(?<reserved_mext>[^,]*))?,n=(?<username>[^,]+),r=(?<nonce>[^,]+)(,(?<extension>[^,]*))*$");
        }

        private class ServerFirstMessage : Message
        {
            public string nonce;
            public byte[] salt;
            /// <summary>
            /// Default used when a message is built without setting a count.
            /// </summary>
            public int iteration_count = 4096;
            public string reserved_mext;
            public string[] extensions;

            public override string ToString()
            {
                // Fields appear in the order m, r, s, i, then any extensions; the salt is base64
                // encoded.
                return (reserved_mext != null ? ("m=" + reserved_mext + ",") : string.Empty) + "r=" + nonce + ",s=" + Convert.ToBase64String(salt) + ",i=" + iteration_count + ((extensions ?? new string[0]).Aggregate(string.Empty, (s, a) => s + "," + a));
            }

            public static ServerFirstMessage Parse(string input)
            {
                Match m = parser.Match(input);
                if (!m.Success) throw new FormatException();
                // Extensions are kept as the values captured by the repeated group, or null when
                // there are none.
                return new ServerFirstMessage()
                {
                    iteration_count = int.Parse(m.Groups["iteration_count"].Value, System.Globalization.CultureInfo.InvariantCulture),
                    salt = Convert.FromBase64String(m.Groups["salt"].Value),
                    nonce = m.Groups["nonce"].Value,
                    reserved_mext = m.Groups["reserved_mext"].Success ? m.Groups["reserved_mext"].Value : null,
                    extensions = m.Groups["extension"].Success ? m.Groups["extension"].Captures.Cast<Capture>().Select(c => c.Value).ToArray() : null
                };
            }
            private static Regex parser = new Regex("^(m=(?<reserved_mext>[^,]*),)?r=(?<nonce>[^,]+),s=(?<salt>[^,]*),i=(?<iteration_count>\\d+)(,(?<extension>[^,]*))*$");
        }

        private class ClientFinalMessage : Message
        {
            public string nonce;
            public byte[] channel_binding;
            public byte[] proof;
            public string[] extensions;

            public override string ToString()
            {
                // The proof comes last, after any extensions, so the bare form used in AuthMessage
                // is everything before ",p=".
                return "c=" + Convert.ToBase64String(channel_binding ?? new byte[0]) + ",r=" + nonce + ((extensions ?? new string[0]).Aggregate(string.Empty, (s, a) => s + "," + a)) + ",p=" + Convert.ToBase64String(proof);
            }

            public string ToStringBare()
            {
                return "c=" + Convert.ToBase64String(channel_binding ?? new byte[0]) + ",r=" + nonce + ((extensions ?? new string[0]).Aggregate(string.Empty, (s, a) => s + "," + a));
            }

            public static ClientFinalMessage Parse(string input)
            {
                Match m = parser.Match(input);
                if (!m.Success) throw new FormatException();
                return new ClientFinalMessage()
                {
                    channel_binding = m.Groups["channel_binding"].Value.Length > 0 ? Convert.FromBase64String(m.Groups["channel_binding"].Value) : null,
                    nonce = m.Groups["nonce"].Value,
                    proof = Convert.FromBase64String(m.Groups["proof"].Value),
                    extensions = m.Groups["extension"].Success ? m.Groups["extension"].Captures.Cast<Capture>().Select(c => c.Value).ToArray() : null
                };
            }
            private static Regex parser = new Regex("^c=(?<channel_binding>[^,]*),r=(?<nonce>[^,]+)(,(?<extension>[^,]*))*,p=(?<proof>[^,]+)$");
        }

        // The server's last message: either v= with the base64 server signature, or e= with an
        // error name.
        private class ServerFinalMessage : Message
        {
            public enum server_error_value_type
            {
                invalid_encoding,
                extensions_not_supported,
                invalid_proof,
                channel_bindings_dont_match,
                server_does_support_channel_binding,
                channel_binding_not_supported,
                unsupported_channel_binding_type,
                unknown_user,
                invalid_username_encoding,
                no_resources,
                other_error = 10,
                custom
            }
            /// <summary>
            /// Used when an error is reported without a specific value.
            /// </summary>
            public server_error_value_type server_error_value = server_error_value_type.other_error;
            public string custom_error;

            public byte[] verifier;

            public override string ToString()
            {
                if (verifier == null)
                    return "e=" + (server_error_value == server_error_value_type.custom ? custom_error : server_error_value.ToString().Replace("_", "-"));
                else
                    return "v=" + Convert.ToBase64String(verifier);
            }
            
            public static ServerFinalMessage Parse(string input)
            {
                Match m = parser.Match(input);
                if (!m.Success) throw new FormatException();
                ServerFinalMessage ret = new ServerFinalMessage();
                if (m.Groups["server_error"].Success)
                {
                    // Parsing reverses that mapping; an unknown name becomes custom and keeps the
                    // raw text.
                    if (!Enum.TryParse(m.Groups["server_error"].Value.Replace("-", "_"), out ret.server_error_value))
                    {
                        ret.server_error_value = server_error_value_type.custom;
                        ret.custom_error = m.Groups["server_error"].Value;
                    }
                }
                else
                    ret.verifier = Convert.FromBase64String(m.Groups["verifier"].Value);
                return ret;
            }
            /// <summary>
            /// An error reply takes no extensions; a verifier may be followed by extensions, which
            /// are not stored.
            /// </summary>
            private static Regex parser = new Regex("^(e=(?<server_error>[^,]+)|v=(?<verifier>[^,]+)(,(?<extension>[^,]*))*)$");
        }
    }
}
