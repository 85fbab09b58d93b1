/*
 * Formatting helpers: hex strings for hashes, readable sizes for the backup summary, and one flat
 * message list for nested exceptions.
 */
using System;
using System.Linq;
using System.Text;

namespace Backup
{
	public static class ExtensionMethods
	{
		/// <summary>
		/// Each byte becomes two uppercase hex digits, so an n-byte array gives 2n characters.
		/// </summary>
		public static string ToStringHash(this byte[] array)
		{
			return string.Join(string.Empty, array.Select(b => b.ToString("X2")).ToArray());
		}

		public static string ToStringSize(this long value)
		{
			// Each unit starts at 1024 of the one below, so 1536 gives "2 kb" and exactly 1 gives
			// "1 byte".
			if (value < 1024)
				return string.Format("{0} byte{1}", value, value != 1 ? "s" : string.Empty);
			else if (value < 1048576)
				return string.Format("{0:0} kb", value / 1024.0);
			else if (value < 1073741824)
				return string.Format("{0:0.#} Mb", value / 1024.0 / 1024.0);
			else
				return string.Format("{0:0.#} Gb", value / 1024.0 / 1024.0 / 1024.0);
		}

		public static string AllMessages(this Exception e)
		{
			var sb = new StringBuilder(e.Message + "\n");

			// An aggregate's InnerException is the first of its InnerExceptions, so it is not added again.
			if (e is AggregateException)
				foreach (var e2 in ((AggregateException)e).InnerExceptions)
					sb.Append(AllMessages(e2));
			else if (e.InnerException != null)
				sb.Append(AllMessages(e.InnerException));

			return sb.ToString();
		}
	}
}
