/*
 * Runs the DIGEST-MD5 SASL exchange on both sides. Challenge is the client half and
 * ChallengeResponse is the server half. Both decode base64 text, split it into tag=value pairs
 * with one shared regex, and build the same MD5 chain of A1, A2 and a response digest. The client
 * answers a server challenge that carries a nonce and returns null for the server's closing
 * message. The server issues a nonce on a null response, keeps it in _issuedNonce and checks it on
 * the next call, so the second server call must reach the same instance as the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using XMPPLib.common;
using System.Security.Cryptography.X509Certificates;

namespace XMPPLib.auth
{
    [AuthMethod(AuthMethods.DIGEST_MD5, typeof(XMPPCredentialHashMD5), typeof(XMPPCredentialPlain))]
    class AuthMD5 : AuthMethodProcessor
    {
        /// <summary>
        /// Matches one tag=value pair plus an optional trailing comma. A quoted value may hold
        /// commas, so qop="auth,auth-int" yields tag qop and data auth,auth-int, while an unquoted
        /// value stops at the first comma or quote. Both alternatives fill the same data group, and
        /// ExplicitCapture keeps only the named groups.
        /// </summary>
        private readonly Regex _csv = new Regex("(?<tag>[^=]+)=(?:(?<data>[^,\"]+)|(?:\"(?<data>[^\"]*)\")),?", RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// One MD5 object serves every hash in both methods; each ComputeHash call hashes its whole
        /// buffer on its own.
        /// </summary>
        private readonly MD5CryptoServiceProvider _md5 = new MD5CryptoServiceProvider();

        /// <summary>
        /// Random source for the client cnonce and the server nonce.
        /// </summary>
        private static readonly RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();
        /// <summary>
        /// Counts digests this instance has sent as a client and feeds nc, so the first answer
        /// carries 00000001 and a later one on the same instance carries 00000002.
        /// </summary>
        private int ChallengeCount = 0;
        /// <summary>
        /// Nonce from the latest server challenge, held until the next response is checked; null
        /// means none is outstanding.
        /// </summary>
        private string _issuedNonce = null;

        public override string Challenge(string challenge, XMPPClient client, string hostname, bool complete)
        {
            if (challenge == null)
                return null;

            List<string> realms = new List<string>();
            string nonce = null;
            string qop_value = "auth"; // auth is default

            // Tags outside this switch are skipped, and a repeated realm tag adds one more list
            // entry.
            foreach (Match par in _csv.Matches(Encoding.UTF8.GetString(Convert.FromBase64String(challenge))))
                switch (par.Groups["tag"].Value)
                {
                    case "realm":
                        realms.Add(par.Groups["data"].Value);
                        break;

                    case "nonce":
                        nonce = par.Groups["data"].Value;
                        break;

                    case "qop":
                        // The server may offer several options; auth is taken when offered.
                        string[] qop_options = par.Groups["data"].Value.Split(',');
                        // Example: an offer of auth-int,auth-conf gives auth-int, which later
                        // appends the zero suffix to A2.
                        qop_value = qop_options.Contains("auth") ? "auth" : qop_options[0];
                        break;

                    case "maxbuf":
                        string maxbuf_value = par.Groups["data"].Value;
                        break;

                    case "charset":
                        string charset_value = par.Groups["data"].Value;
                        break;
                }

            // A nonce marks the server's opening challenge; without one, the text is treated as
            // the server's final message.
            if (nonce != null)
            {
                // received server initial challenge, generate client data

                XMPPCredential cred = client.DoCredentialsRequest(this, new string[0]);

                // generate client generated nonce
                byte[] nonce_raw = new byte[11];
                // 11 random bytes encode to 16 base64 characters ending in one '='. Keeping the
                // first 14 drops the padding.
                rand.GetBytes(nonce_raw);
                string cnonce_value = Convert.ToBase64String(nonce_raw).Substring(0, 14);

                // digest-uri value: the host the server names, else the credential's realm
                string digesturi_value = "xmpp/" + (hostname ?? cred.Realm);

                // The counter is incremented before it is formatted, so counting starts at 1.
                // PadLeft widens the value to 8 digits and leaves a longer number unchanged.
                string nc_value = (++ChallengeCount).ToString().PadLeft(8, '0');

                // char-val = realm + ":" + user-name + ":" + passwd
                // a1-h = MD5( char-val )

                byte[] a1_hash;
                // A hashed credential supplies the first part of A1 unchanged, so its PasswordHash
                // has to equal MD5 of username:realm:password as built in the else branch. A
                // credential of any other type fails the cast to XMPPCredentialPlain.
                if (cred is XMPPCredentialHash)
                    a1_hash = ((XMPPCredentialHash)cred).PasswordHash;
                else
                    a1_hash = _md5.ComputeHash(Encoding.UTF8.GetBytes(cred.Username + ":" + cred.Realm + ":" + ((XMPPCredentialPlain)cred).Password));

                // a1 = a1-h + ":" + nonce + ":" + cnonce + ( authzid? ":"+authzid )
                byte[] a1_value = a1_hash.Concat(Encoding.UTF8.GetBytes(":" + nonce + ":" + cnonce_value + (String.IsNullOrEmpty(cred.AuthzID) ? "" : ":" + cred.AuthzID))).ToArray();
                // A1 hashes the raw 16 digest bytes, not their hex, followed by the colon-joined
                // text; authzid is added only when it is non-empty.
                byte[] a1 = _md5.ComputeHash(a1_value);

                // a2-value = "AUTHENTICATE" + ": " + digest-uri-value + (qop=="auth" ? "":":"+"00000000000000000000000000000000" )
                byte[] a2_value = Encoding.UTF8.GetBytes("AUTHENTICATE:" + digesturi_value + (qop_value != "auth" ? ":00000000000000000000000000000000" : ""));
                // Example: hostname example.org with qop auth hashes the text
                // AUTHENTICATE:xmpp/example.org.
                byte[] a2 = _md5.ComputeHash(a2_value);

                // response-value = KD ( a1-h,....
                byte[] response_value = Encoding.UTF8.GetBytes(AuthMethodAttribute.HexString(a1) + ":" + nonce + ":" + nc_value + ":" + cnonce_value + ":" + qop_value + ":" + AuthMethodAttribute.HexString(a2));
                // The server recomputes this exact string in the same field order, so any change
                // here must be mirrored in ChallengeResponse.
                byte[] response_raw = _md5.ComputeHash(response_value);

                // nc, qop and response are written unquoted and the other values quoted. realm and
                // authzid are left out when null.
                string response_string = "username=\"" + cred.Username + "\","
                    + ((cred.AuthzID != null) ? "authzid=\"" + cred.AuthzID + "\"," : "")
                    + ((cred.Realm != null) ? "realm=\"" + cred.Realm + "\"," : "")
                    + "nonce=\"" + nonce + "\","
                    + "cnonce=\"" + cnonce_value + "\","
                    + "nc=" + nc_value + ","
                    + "qop=" + qop_value + ","
                    + "digest-uri=\"" + digesturi_value + "\","
                    + "response=" + AuthMethodAttribute.HexString(response_raw) + ","
                    + "charset=utf-8";

                return Convert.ToBase64String(Encoding.UTF8.GetBytes(response_string));
            }
            else // dosent contain nonce, must be response from server
            {
                // Reached when no nonce was parsed. The text is decoded and scanned again, and the
                // method then returns null so no further data is sent.
                foreach (Match par in _csv.Matches(Encoding.UTF8.GetString(Convert.FromBase64String(challenge))))
                {
                    string tag = par.Groups["tag"].Value;
                    switch (tag)
                    {
                        case "rspauth":
                            string rspauth = par.Groups["data"].Value;
                            break;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Server side. A null response starts the exchange and returns the challenge with complete
        /// false. Otherwise the digest is recomputed from the stored credential. A match sets the
        /// remote address and complete true and returns rspauth; anything else throws
        /// UnauthorizedAccessException.
        /// </summary>
        public override string ChallengeResponse(string response, XMPPClient client, XMPPServer server, X509Certificate clientcert, out bool complete)
        {
            if (response == null)
            {
                // cork with no data, this is initial server challenge
                string qop_value = "auth"; // auth is default
                // These fixed values are only written into the challenge text below.
                string maxbuf_value = "65536";
                string charset_value = "utf-8";

                byte[] nonce_raw = new byte[11];
                rand.GetBytes(nonce_raw);
                // Built like the client cnonce and stored, so the next call can match the client's
                // nonce field against it.
                string nonce_value = Convert.ToBase64String(nonce_raw).Substring(0, 14);
                _issuedNonce = nonce_value;

                // Not complete yet, because the client must answer in a second call.
                complete = false;

                // Each realm is quoted and joined with commas, followed by a comma before nonce.
                // For example, realms a and b give realm="a",realm="b",nonce=... A null or empty
                // list leaves the realm part out.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    (server.AuthenticationRealms == null || server.AuthenticationRealms.Length == 0 ? "" : string.Join(",", server.AuthenticationRealms.Select(s => "realm=\"" + s + "\"")) + ",")
                    + "nonce=\"" + nonce_value + "\","
                    + "qop=" + qop_value + ","
                    + "maxbuf=" + maxbuf_value + ","
                    + "charset=" + charset_value));
            }
            else
            {
                // parse third step, response from client

                string realm = "";
                // Fields the client leaves out keep these defaults: realm and authzid become
                // empty, the others stay null, and qop falls back to auth, which keeps A2 without
                // the zero suffix.
                string username = null;
                string authzid = "";
                String nonce_value = null;
                string cnonce_value = null;
                string nc_value = null;
                string qop_value = "auth";
                string digesturi_value = null;
                string response_value = null;

                foreach (Match par in _csv.Matches(Encoding.UTF8.GetString(Convert.FromBase64String(response))))
                {
                    string tag = par.Groups["tag"].Value;
                    switch (tag)
                    {
                        case "realm":
                            realm = par.Groups["data"].Value;
                            break;

                        case "username":
                            username = par.Groups["data"].Value;
                            break;

                        case "authzid":
                            authzid = par.Groups["data"].Value;
                            break;

                        case "nonce":
                            nonce_value = par.Groups["data"].Value;
                            break;

                        case "cnonce":
                            cnonce_value = par.Groups["data"].Value;
                            break;

                        case "nc":
                            nc_value = par.Groups["data"].Value;
                            break;

                        case "qop":
                            qop_value = par.Groups["data"].Value;
                            break;

                        case "digest-uri":
                            digesturi_value = par.Groups["data"].Value;
                            break;

                        case "response":
                            response_value = par.Groups["data"].Value;
                            break;

                        case "charset":
                            string charset_value = par.Groups["data"].Value;
                            break;
                    }
                }

                // the response must answer the nonce issued in the initial challenge, and only once
                string issued_nonce = _issuedNonce;
                // The nonce is cleared before the comparison, so a failed or repeated answer also
                // uses it up and a new exchange must start with a null response.
                _issuedNonce = null;
                if (issued_nonce == null || nonce_value != issued_nonce)
                    throw new UnauthorizedAccessException();

                // Only realm, username and authzid go to the validator; the password is checked by
                // recomputing the digest below.
                XMPPCredential newcred = new XMPPCredential();
                newcred.Realm = realm;
                newcred.Username = username;
                newcred.AuthzID = authzid;
                {
                    XMPPCredential passwordcred = client.DoCredentialsValidate(GetServerAuthCredentialTypes(AuthMethods.DIGEST_MD5), newcred);
                    // A null result from the validator means no credential matched, and the
                    // attempt is refused.
                    if (passwordcred == null)
                        throw new UnauthorizedAccessException();

                    // char-val = username + ":" + passwd
                    // a1-h = MD5( char-val )

                    byte[] pas_hash;
                    // A1 is built from the returned credential's username, realm and authzid, not
                    // from the values the client sent, so the digests match only when those agree.
                    if (passwordcred is XMPPCredentialHash)
                        pas_hash = ((XMPPCredentialHash)passwordcred).PasswordHash;
                    else
                        pas_hash = _md5.ComputeHash(Encoding.UTF8.GetBytes(passwordcred.Username + ":" + passwordcred.Realm + ":" + ((XMPPCredentialPlain)passwordcred).Password));

                    // a1 = a1-h + ":" + nonce + ":" + cnonce + ( authzid? ":"+authzid )
                    
                    byte[] a1 = _md5.ComputeHash(pas_hash.Concat(Encoding.UTF8.GetBytes(":" + nonce_value + ":" + cnonce_value + (String.IsNullOrEmpty(passwordcred.AuthzID) ? "" : ":" + passwordcred.AuthzID))).ToArray());

                    // a2-value = "AUTHENTICATE" + ": " + digest-uri-value + (qop=="auth" ? "":":"+"00000000000000000000000000000000" )
                    byte[] a2 = _md5.ComputeHash(Encoding.UTF8.GetBytes("AUTHENTICATE:" + digesturi_value + (qop_value != "auth" ? ":00000000000000000000000000000000" : "")));

                    // response-value = KD ( a1-h,....
                    byte[] response_calc = _md5.ComputeHash(Encoding.UTF8.GetBytes(AuthMethodAttribute.HexString(a1) + ":" + nonce_value + ":" + nc_value + ":" + cnonce_value + ":" + qop_value + ":" + AuthMethodAttribute.HexString(a2)));

                    // This is an ordinal string comparison, so the client's hex must also match
                    // the letter case that HexString produces.
                    if (AuthMethodAttribute.HexString(response_calc) == response_value)
                    {
                        // The username becomes the remote address only after the digests match.
                        client.RemoteAddress = (XMPPAddress)username;
                        complete = true;
                        // rspauth proves the server knows the secret too: A2 leaves out "AUTHENTICATE".
                        byte[] rspauth_a2 = _md5.ComputeHash(Encoding.UTF8.GetBytes(":" + digesturi_value + (qop_value != "auth" ? ":00000000000000000000000000000000" : "")));
                        // Uses the same field order as the response digest, with the altered A2,
                        // so the client can check the value with data it already holds.
                        byte[] rspauth = _md5.ComputeHash(Encoding.UTF8.GetBytes(AuthMethodAttribute.HexString(a1) + ":" + nonce_value + ":" + nc_value + ":" + cnonce_value + ":" + qop_value + ":" + AuthMethodAttribute.HexString(rspauth_a2)));
                        return Convert.ToBase64String(Encoding.UTF8.GetBytes("rspauth=" + AuthMethodAttribute.HexString(rspauth)));
                    }
                }
            }

            // Reached when the computed digest differs from the client's.
            throw new UnauthorizedAccessException();
        }
    }
}
