/*
 * Holds one user account as an XML-serializable record and checks whether it may log in. Each
 * optional date is kept in a private nullable field and exposed three ways: a typed property for
 * code and the property grid, a hidden string twin that XmlSerializer writes in round-trip "o"
 * form, and a hidden Specified flag that is true only when the field is non-null. CreationDate and
 * LastUpdatedDate are not nullable, so their elements are always written. ValidForLogin reads
 * IsApproved, IsLockedOut, CreationDate and LastPasswordChangedDate together to decide whether an
 * embedded account may sign in.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace LPRCore.Properties
{
	/// <summary>
	/// User account record saved as a "user" element in the "valnovel:lprcore" namespace. Date
	/// properties are written through string twins, with a Specified flag that leaves out the
	/// elements whose value is null.
	/// </summary>
	[XmlRoot("user", Namespace="valnovel:lprcore")]
	public class UserData : IDableObject
	{
		public UserData()
		{
		}
		
		/// <summary>
		/// Where the account is kept; only Embedded accounts are checked by ValidForLogin, and any
		/// other provider passes without checks.
		/// </summary>
		public enum Providers
		{
			Embedded,
			ActiveDirectory
		}
		#region IDableObject Members

		/// <summary>
		/// Gives "user" as the event type string for this record.
		/// </summary>
		public override string EventType
		{
			get { return "user"; }
		}

		#endregion

		/// <summary>
		/// -1 means no domain; DomainIdSpecified turns this value into the rule for leaving out the
		/// domain attribute.
		/// </summary>
		int iDomainId = -1;
		[Category("Security")]
		[Description("The ID of the domain that this item belongs to.")]
		[XmlAttribute(AttributeName="domain")]
		public int DomainId
		{
			get { return iDomainId; }
			set { iDomainId = value; }
		}

		/// <summary>
		/// XmlSerializer reads this getter by its "Specified" name, so the domain attribute is
		/// written only when DomainId is not -1; with no setter, reading XML does not change it.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlIgnore]
		public bool DomainIdSpecified
		{
			get { return DomainId != -1; }
		}

		[Category("Attributes")]
		[Description("The user's unique name.")]
		[XmlElement("user", IsNullable=false)]
		public string UserName { get; set; }

		[Category("Attributes")]
		[Description("A description of the user.")]
		[XmlElement("description", IsNullable=false)]
		public string Description { get; set; }

		[Category("Attributes")]
		[Description("The user's forename or first name.")]
		[XmlElement("forename", IsNullable = false)]
		public string Forename { get; set; }

		[Category("Attributes")]
		[Description("The user's surname or last name.")]
		[XmlElement("surname", IsNullable = false)]
		public string Surname { get; set; }

		[Category("Attributes")]
		[Description("The user's phone number.")]
		[XmlElement("phone", IsNullable = false)]
		public string Phone { get; set; }

		/// <summary>
		/// XmlElement on an array writes each entry as its own repeated "ogranization" element with
		/// no wrapper element; the name is kept exactly as spelled so saved files still match.
		/// </summary>
		[Category("Attributes")]
		[Description("A organization of users. There can be multiple levels of organziation.")]
		[XmlElement("ogranization", Type=typeof(string), IsNullable=false)]
		public string[] Organization { get; set; }

		DateTimeOffset? iLastActivityDate = null;
		[Category("Attributes")]
		[Description("The date and time of the user's last session.")]
		[XmlIgnore]
		public DateTimeOffset? LastActivityDate
		{
			get { return iLastActivityDate; }
			set { iLastActivityDate = value; }
		}

		/// <summary>
		/// Pairs with XMLLastActivityDate by name, so the lastactivitydate element is left out when
		/// the date is null.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlIgnore]
		public bool XMLLastActivityDateSpecified
		{
			get { return iLastActivityDate != null; }
		}
		/// <summary>
		/// Writes the date with the "o" format, which keeps the offset and full precision, and
		/// parses it back with RoundtripKind; an empty or missing string reads back as null rather
		/// than throwing.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement(ElementName="lastactivitydate", IsNullable=false)]
		public string XMLLastActivityDate
		{
			get { return iLastActivityDate == null ? null : iLastActivityDate.Value.ToString("o"); }
			set { iLastActivityDate = string.IsNullOrEmpty(value) ? null : (DateTimeOffset?)DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
		}

		/// <summary>
		/// Has no XmlElement attribute, so XmlSerializer writes it under its default element name
		/// "Provider" as the enum member name.
		/// </summary>
		[Category("Attributes")]
		[Description("The membership provider this user belongs to.")]
		public Providers Provider { get; set; }

		[Category("Attributes")]
		[Description("True if the user is an anonymous user (for internet applications only).")]
		[XmlElement("isanonymous", IsNullable=false)]
		public bool IsAnonymous { get; set; }

		[Category("Attributes")]
		[Description("The user's password.  This string is hashed and never transmitted in the clear.")]
		[XmlElement("password", IsNullable = false)]
		public string Password { get; set; }

		[Category("Attributes")]
		[Description("A random string to concatenate with the password when hashing.  The salt provides additional bits of entropy to make cracking the password harder.")]
		[XmlElement("passwordsalt", IsNullable = false)]
		public string PasswordSalt { get; set; }

		[Category("Attributes")]
		[Description("The password's format.  Used internally by the security module.")]
		[XmlElement("passwordformat", IsNullable = false)]
		public int PasswordFormat { get; set; }

		[Category("Attributes")]
		[Description("An email address for reaching the user.  Optional.")]
		[XmlElement("email", IsNullable = false)]
		public string Email { get; set; }

		[Category("Attributes")]
		[Description("An optional question that the user will be challenged with in the event a password reset is needed.")]
		[XmlElement("passwordquestion", IsNullable = false)]
		public string PasswordQuestion { get; set; }

		[Category("Attributes")]
		[Description("The answer to the optional password reset question.  Must be provided if the question is provided.")]
		[XmlElement("passwordanswer", IsNullable = false)]
		public string PasswordAnswer { get; set; }

		[Category("Attributes")]
		[Description("Any comments about the user as entered by the system administrator.")]
		[XmlElement("comments", IsNullable = false)]
		public string Comments { get; set; }

		[Category("Attributes")]
		[Description("True if the user is approved.  Used by internet applications that allow users to register themselves.")]
		[XmlElement("isapproved", IsNullable = false)]
		public bool IsApproved { get; set; }

		[Category("Attributes")]
		[Description("True if the user has exceeded the number of password attempts with in the attempt window without successfully logging in.")]
		[XmlElement("islockedout", IsNullable = false)]
		public bool IsLockedOut { get; set; }

		/// <summary>
		/// Not nullable, so a user that never had this set holds DateTimeOffset's default (year 1,
		/// offset zero), and that value is still written.
		/// </summary>
		DateTimeOffset iCreationDate;
		[Category("Attributes")]
		[Description("The date and time at which this user was created.")]
		[XmlIgnore]
		public DateTimeOffset CreationDate
		{
			get { return iCreationDate; }
			set { iCreationDate = value; }
		}
		/// <summary>
		/// The createdate element is always written, since there is no Specified flag. On read, an
		/// empty string is replaced by the current local time instead of the default value.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement(ElementName = "createdate")]
		public string XMLCreationDate
		{
			get { return iCreationDate.ToString("o"); }
			set { iCreationDate = string.IsNullOrEmpty(value) ? DateTimeOffset.Now : DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
		}

		DateTimeOffset? iLastLoginDate = null;
		[Category("Attributes")]
		[Description("The date and time at which the user last logged in.")]
		[XmlIgnore]
		public DateTimeOffset? LastLoginDate
		{
			get { return iLastLoginDate;  }
			set { iLastLoginDate = value; }
		}

		/// <summary>
		/// Leaves the lastlogindate element out while the login date is null.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlIgnore]
		public bool XMLLastLoginDateSpecified
		{
			get { return iLastLoginDate != null; }
		}

		/// <summary>
		/// Same string handling as XMLLastActivityDate: "o" on write, RoundtripKind on read, empty
		/// becomes null.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement(ElementName = "lastlogindate", IsNullable = false)]
		public string XMLLastLoginDate
		{
			get { return iLastLoginDate == null ? null : iLastLoginDate.Value.ToString("o"); }
			set { iLastLoginDate = string.IsNullOrEmpty(value) ? null : (DateTimeOffset?)DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
		}

		DateTimeOffset? iLastPasswordChangedDate = null;
		[Category("Attributes")]
		[Description("The date and time at which the user's password was last changed, whether by the user or an administrator.")]
		[XmlIgnore]
		public DateTimeOffset? LastPasswordChangedDate
		{
			get { return iLastPasswordChangedDate;  }
			set { iLastPasswordChangedDate = value; }
		}

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlIgnore]
		public bool XMLLastPasswordChangedDateSpecified
		{
			get { return iLastPasswordChangedDate != null; }
		}

		/// <summary>
		/// Stores the password change date that ValidForLogin compares against CreationDate; when
		/// null, the element is omitted and expiry is measured from creation.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement(ElementName = "lastpasswordchangeddate", IsNullable = false)]
		public string XMLLastPasswordChangedDate
		{
			get { return iLastPasswordChangedDate == null ? null : iLastPasswordChangedDate.Value.ToString("o"); }
			set { iLastPasswordChangedDate = string.IsNullOrEmpty(value) ? null : (DateTimeOffset?)DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
		}

		DateTimeOffset? iLastLockOutDate = null;
		[Category("Attributes")]
		[Description("The date and time at which the user was last locked out, due to failing to log in successfully or by an administrator.")]
		[XmlIgnore]
		public DateTimeOffset? LastLockOutDate
		{
			get { return iLastLockOutDate;  }
			set { iLastLockOutDate = value; }
		}

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlIgnore]
		public bool XMLLastLockOutDateSpecified
		{
			get { return iLastLockOutDate != null; }
		}

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement(ElementName = "lastlockoutdate", IsNullable = false)]
		public string XMLLastLockOutDate
		{
			get { return iLastLockOutDate == null ? null : iLastLockOutDate.Value.ToString("o"); }
			set { iLastLockOutDate = string.IsNullOrEmpty(value) ? null : (DateTimeOffset?)DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
		}

		/// <summary>
		/// IsNullable=true writes a null count as an element marked xsi:nil instead of leaving it
		/// out, unlike the date twins.
		/// </summary>
		[Category("Attributes")]
		[Description("Keeps track of how many times the user has failed to log in properly within the current attempt window.")]
		[XmlElement("failedpasswordattemptcount", IsNullable = true)]
		public int? FailedPasswordAttemptCount { get; set; }

		DateTimeOffset? iFailedPasswordAttemptStart = null;
		[Category("Attributes")]
		[Description("The time at which the current failed password attempt window started.")]
		[XmlIgnore]
		public DateTimeOffset? FailedPasswordAttemptStart
		{
			get { return iFailedPasswordAttemptStart; }
			set { iFailedPasswordAttemptStart = value; }
		}
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlIgnore]
		public bool XMLFailedPasswordAttemptStartSpecified
		{
			get { return iFailedPasswordAttemptStart != null; }
		}
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement(ElementName = "failedpasswordattemptstart", IsNullable = false)]
		public string XMLFailedPasswordAttemptStart
		{
			get { return iFailedPasswordAttemptStart == null ? null : iFailedPasswordAttemptStart.Value.ToString("o"); }
			set { iFailedPasswordAttemptStart = string.IsNullOrEmpty(value) ? null : (DateTimeOffset?)DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
		}

		[Category("Attributes")]
		[Description("Keeps track of how many times the user has failed to enter the correct answer to the password reset question in the current window.")]
		[XmlElement("failedpasswordanswercount", IsNullable = true)]
		public int? FailedPasswordAnswerCount { get; set; }

		DateTimeOffset? iFailedPasswordAnswerStart = null;
		[Category("Attributes")]
		[Description("The time at which the current password reset attempt window started.")]
		[XmlIgnore]
		public DateTimeOffset? FailedPasswordAnswerStart
		{
			get { return iFailedPasswordAnswerStart; }
			set { iFailedPasswordAnswerStart = value; }
		}

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlIgnore]
		public bool XMLFailedPasswordAnswerStartSpecified
		{
			get { return iFailedPasswordAnswerStart != null; }
		}
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement(ElementName = "failedpasswordanswerstart", IsNullable = false)]
		public string XMLFailedPasswordAnswerStart
		{
			get { return iFailedPasswordAnswerStart == null ? null : iFailedPasswordAnswerStart.Value.ToString("o"); }
			set { iFailedPasswordAnswerStart = string.IsNullOrEmpty(value) ? null : (DateTimeOffset?)DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
		}

		DateTimeOffset iLastUpdatedDate;
		[Category("Attributes")]
		[Description("The date and time at which the profile was last updated by the user profile system.")]
		[XmlIgnore]
		public DateTimeOffset LastUpdatedDate
		{
			get { return iLastUpdatedDate; }
			set { iLastUpdatedDate = value;  }
		}
		/// <summary>
		/// Always written; an empty value on read becomes the current time, as with createdate.
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement(ElementName = "lastupdated")]
		public string XMLLastUpdatedDate
		{
			get { return iLastUpdatedDate.ToString("o"); }
			set { iLastUpdatedDate = string.IsNullOrEmpty(value) ? DateTimeOffset.Now : DateTimeOffset.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind); }
		}

		/// <summary>
		/// Throws AccessViolationException with a message naming the reason the account may not log
		/// in, and returns normally otherwise. Checks run in order: disabled, locked out, then
		/// password age when PasswordExpires is given. A null PasswordExpires skips the age check.
		/// </summary>
		public void ValidForLogin(TimeSpan? PasswordExpires)
		{
			if (Provider != Providers.Embedded)
				return;
			if (!IsApproved)
				throw new AccessViolationException("User is disabled.");
			if (IsLockedOut)
				throw new AccessViolationException("User is locked out.");
			if (PasswordExpires != null)
			{
				// The cutoff is now minus the allowed age; any password dated before it has
				// expired.
				DateTimeOffset? PWDate = ((DateTimeOffset)DateTime.Now - PasswordExpires);
				// Takes the later of creation and last change. A nullable comparison with a null
				// LastPasswordChangedDate is false, so CreationDate is used then. Example: 90-day
				// limit, password changed 100 days ago: the cutoff is 90 days ago, which is later
				// than the change, so it throws.
				DateTimeOffset? UserDate = CreationDate < LastPasswordChangedDate ? LastPasswordChangedDate : CreationDate;
				if (PWDate > UserDate)
					throw new AccessViolationException("User's password has expired.");
			}
		}

		/// <summary>
		/// Gives the inherited ID with the quoted UserName, for logs and lists.
		/// </summary>
		public override string ToString()
		{
			return string.Format("User ID: {0} \"{1}\"", ID, UserName);
		}
	}
}
