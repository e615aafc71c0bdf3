/*
 * Parses an HTTP Range header into inclusive start and end byte offsets; null means there is no
 * usable range.
 */
using System;
using System.Web;

namespace Miletia.FileTransfer.HttpCommon
{
	/// <summary>
	/// Contient les marqueurs de début et de fin de téléchargement. Utilisé par les downloads par chunck
	/// </summary>
	internal class Range
	{
		public long StartRange { get; private set; }

		public long EndRange { get; private set; }

		private Range() {}

		public static Range GetRange(HttpRequestBase request)
		{
			Range range = null;
			// An absent or empty header yields null, so callers take their non-range path.
			string headerKeyPair = request.Headers["Range"];

			if (!string.IsNullOrEmpty(headerKeyPair))
				range = GetRange(headerKeyPair);

			return range;
		}

		public static Range GetRange(string headerKeyPair)
		{
			var result = new Range();
			// Skips the unit name and the = sign, then splits on -: bytes=0-1023 gives 0 and 1023.
			var ranges = headerKeyPair.Substring("bytes".Length + 1).Split('-');
			long start, end;

			// Open-ended or multiple ranges give null: bytes=500- leaves an empty end, and
			// bytes=0-1,5-9 splits into three parts.
			if (ranges.Length != 2 || !long.TryParse(ranges[0], out start) || !long.TryParse(ranges[1], out end))
				return null;

			result.StartRange = start;
			result.EndRange = end;

			return result;
		}
	}
}
