/*
 * Exception raised for malformed data-file content; Program prints its message like any other
 * error.
 */
using System;

namespace Quanotra.ExcelGen
{
	[Serializable]
	public class ParserException: Exception
	{
		public ParserException ()
		{
		}

		public ParserException (string message)
			: base (message)
		{
		}

		public ParserException(string message, Exception innerException)
			: base (message, innerException)
		{
		}

	}
}
