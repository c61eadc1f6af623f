namespace XMPPLib.auth
{
    /// <summary>
    /// Mechanism names. An underscore stands where the wire name has a hyphen, as DIGEST_MD5 for
    /// DIGEST-MD5.
    /// </summary>
    public enum AuthMethods
    {
        EXTERNAL,
        ANONYMOUS,
        PLAIN,
        OTP,
        SKEY,
        /* CRAM-MD5 Challenge Response Authentication Mechanism (RFC 2195 http://www.ietf.org/rfc/rfc2195.txt ) */
        CRAM_MD5,
        /* DIGEST-MD5  DIGEST-MD5 Simple Authentication and Security Layer (RFC 2831, RFC 2222 http://www.ietf.org/rfc/rfc2831.txt ) */
        DIGEST_MD5,
        NTLM,
        GSSAPI,
        GateKeeper,
        GateKeeperPassport,
        /* (RFC 5802 http://www.ietf.org/rfc/rfc5802.txt ) */
        SCRAM_SHA_1,
        SCRAM_SHA_1_PLUS
    }
}
