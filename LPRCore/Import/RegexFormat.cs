using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace LPRCore.Import
{
	/// <summary>
	/// A format that parses each line of text with a regular expression of named groups.
	/// </summary>
	public class RegexFormat : ICloneable
	{
		/// <summary>
		/// Create the format
		/// </summary>
		public RegexFormat()
		{
		}

		/// <summary>
		/// Create the format with required items
		/// </summary>
		/// <param name="Name">The name of the format</param>
		/// <param name="FormatString">The regular expression applied to each line</param>
		/// <param name="Defaults">The defaults to use</param>
		public RegexFormat(string Name, string FormatString, string Defaults)
		{
			this.Name = Name;
			this.FormatString = FormatString;
			this.Defaults = Defaults;
		}

		/// <summary>
		/// The name of the format
		/// </summary>
		public string Name;
		/// <summary>
		/// The regular expression applied to each line; each named group is a field.
		/// </summary>
		public string FormatString;
		/// <summary>
		/// Values for fields a line leaves empty, as "name=value" pairs separated by ';'.
		/// </summary>
		public string Defaults;

		/// <summary>
		/// Convert the input stream
		/// </summary>
		/// <param name="input">The input stream</param>
		/// <returns>One dictionary of fields for each line that matches.</returns>
		public virtual IEnumerable<Dictionary<string, object>> Execute(StreamReader input)
		{
			Regex format = new Regex(FormatString);
			List<KeyValuePair<string, string>> defaults = new List<KeyValuePair<string, string>>();
			foreach (string pair in (Defaults ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int equals = pair.IndexOf('=');
				if (equals > 0)
					defaults.Add(new KeyValuePair<string, string>(pair.Substring(0, equals).Trim(), pair.Substring(equals + 1)));
			}
			string line;
			while ((line = input.ReadLine()) != null)
			{
				Match match = format.Match(line);
				if (!match.Success)
					continue;
				Dictionary<string, object> fields = new Dictionary<string, object>();
				// Numbered groups are not fields; only the named ones are.
				foreach (string name in format.GetGroupNames())
					if (format.GroupNumberFromName(name).ToString() != name)
						fields[name] = match.Groups[name].Value;
				foreach (KeyValuePair<string, string> pair in defaults)
				{
					object value;
					if (!fields.TryGetValue(pair.Key, out value) || string.IsNullOrEmpty(value as string))
						fields[pair.Key] = pair.Value;
				}
				yield return fields;
			}
		}

		/// <summary>
		/// Copy the format
		/// </summary>
		public virtual object Clone()
		{
			return MemberwiseClone();
		}
	}
}
