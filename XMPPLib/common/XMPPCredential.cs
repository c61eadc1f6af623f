namespace XMPPLib.common
{
    /// <summary>
    /// Who authenticates. The subclasses add the secret a mechanism works with; which ones a
    /// mechanism takes on each side is listed in its AuthMethodAttribute.
    /// </summary>
    public class XMPPCredential
    {
        public string Username { get; set; }
        public string Realm { get; set; }
        public string AuthzID { get; set; }
    }

    /// <summary>
    /// A plain-text password.
    /// </summary>
    public class XMPPCredentialPlain : XMPPCredential
    {
        public string Password { get; set; }
    }

    /// <summary>
    /// A stored password the server cannot read back; it compares a supplied plain password itself.
    /// </summary>
    public abstract class XMPPCredentialCustomPlain : XMPPCredential
    {
        public abstract bool PasswordEquals(XMPPCredentialPlain supplied);
    }

    /// <summary>
    /// A password kept only as a hash, whose form the mechanism defines.
    /// </summary>
    public class XMPPCredentialHash : XMPPCredential
    {
        public byte[] PasswordHash { get; set; }
    }

    /// <summary>
    /// DIGEST-MD5: PasswordHash is MD5(username:realm:password).
    /// </summary>
    public class XMPPCredentialHashMD5 : XMPPCredentialHash
    {
    }

    /// <summary>
    /// SCRAM client side: PasswordHash is the salted password Hi(password, salt, i).
    /// </summary>
    public class XMPPCredentialClientHashSCRAM : XMPPCredentialHash
    {
    }

    /// <summary>
    /// SCRAM client side: the client and server keys derived from the salted password.
    /// </summary>
    public class XMPPCredentialClientKeysSCRAM : XMPPCredential
    {
        public byte[] ClientKey { get; set; }
        public byte[] ServerKey { get; set; }
    }

    /// <summary>
    /// SCRAM server side: PasswordHash is the salted password made with Salt and IterationCount.
    /// </summary>
    public class XMPPCredentialServerHashSCRAM : XMPPCredentialHash
    {
        public byte[] Salt { get; set; }
        public int IterationCount { get; set; } = 4096;
    }

    /// <summary>
    /// SCRAM server side: the stored and server keys made with Salt and IterationCount.
    /// </summary>
    public class XMPPCredentialServerKeysSCRAM : XMPPCredential
    {
        public byte[] Salt { get; set; }
        public int IterationCount { get; set; } = 4096;
        public byte[] StoredKey { get; set; }
        public byte[] ServerKey { get; set; }
    }

    /// <summary>
    /// GSSAPI: an account the operating system's security package authenticates.
    /// </summary>
    public class XMPPCredentialWindows : XMPPCredential
    {
    }
}
