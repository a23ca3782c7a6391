using Crestron.SimplSharp;
using System;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	public class RatgdoEntity
	{
		#region Fields

		/// <summary>The part of the id before the separator, e.g. <c>cover</c>, <c>light</c> or <c>lock</c>.</summary>
		private string domain;

		/// <summary>The entity's own name, after the separator.</summary>
		private string name;

		/// <summary>The last segment of the name, lower-cased, with everything but letters and digits as underscores.</summary>
		private string entityKey;

		private bool legacy;

		#endregion

		#region Public interface

		public string Domain { get { return domain; } }
		private void setDomain(string value) { domain = value; }

		public string Name { get { return name; } }
		private void setName(string value) { name = value; }

		public string Key { get { return entityKey; } }
		private void setKey(string value) { entityKey = value; }

		/// <summary>Whether the id was in the hyphenated form rather than the slashed one.</summary>
		public bool isLegacy { get { return legacy; } }
		private void setLegacy(bool value) { legacy = value; }
		#endregion

		#region Construction

		private RatgdoEntity()
		{
		}

		#endregion

		#region Public interface

		public override string ToString() => Domain + "/" + Name + (isLegacy ? " (legacy locking)" : string.Empty);

		/// <summary>The entity's path for <paramref name="action"/>: the domain, the escaped name, and the action if any.</summary>
		public string path(string action)
		{
			// Each segment is escaped on its own so the slashes between segments survive. "a b/c"
			// becomes "a%20b/c".
			string[] segments = Name.Split('/');
			for (int i = 0; i < segments.Length; i++)
				segments[i] = Uri.EscapeDataString(segments[i]);

			string entity = string.Join("/", segments);
			return string.IsNullOrEmpty(action) ? Domain + "/" + entity : Domain + "/" + entity + "/" + action;
		}

		/// <summary>
		/// Read one id: <c>domain/name</c>, split at the first slash, or the legacy
		/// <c>domain-name</c>, split at the first hyphen. <c>null</c> for anything else.
		/// </summary>
		public static RatgdoEntity parse(string id)
		{
			if (string.IsNullOrWhiteSpace(id)) return null;

			int slash = id.IndexOf('/');
			bool isHyphenated = slash < 0;
			int split = isHyphenated ? id.IndexOf('-') : slash;
			// An id that starts or ends with its separator, such as "/door" or "cover/", has no
			// domain or no name and is rejected.
			if (split <= 0 || split >= id.Length - 1) return null;

			string rest = id.Substring(split + 1);
			// A slashed id keys on its last segment: "binary_sensor/x/obstruction" gives the key
			// "obstruction". A hyphenated id keys on everything after the first hyphen:
			// "binary_sensor-motion" gives "motion".
			string last = isHyphenated ? rest : rest.Substring(rest.LastIndexOf('/') + 1);

			RatgdoEntity entity = new RatgdoEntity();
			entity.setDomain(id.Substring(0, split));
			entity.setName(rest);
			entity.setKey(key(last));
			entity.setLegacy(isHyphenated);
			return entity;
		}

		/// <summary>Trimmed, lower-cased, and every character that is not a letter or digit made an underscore.</summary>
		public static string key(string name)
		{
			// "Garage Door" becomes "garage_door". Null gives an empty key.
			char[] chars = (name ?? string.Empty).Trim().ToLowerInvariant().ToCharArray();
			for (int i = 0; i < chars.Length; i++)
				if (!char.IsLetterOrDigit(chars[i])) chars[i] = '_';
			return new string(chars);
		}
		#endregion
	}
}
