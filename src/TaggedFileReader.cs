/*
 * Reads the lines of one tagged section from a StreamReader shared with the caller, stopping at
 * the line that closes the section. The caller's reader then resumes right after that section.
 */
using System.IO;

namespace Quanotra.ExcelGen
{
	public sealed class TaggedFileReader
	{
		public TaggedFileReader(StreamReader reader, string tag)
		{
			this.reader = reader;
			this.tag = tag;
		}

		public string Line
		{
			get
			{
				return this.line;
			}
		}

		/// <summary>
		/// Any tag line with the expected name ends the section, whether it opens or closes; a tag
		/// with another name throws ParserException.
		/// </summary>
		private bool IsEndTag(string line, string tag)
		{
			if (TaggedFileReader.GetTag (line, out var foundTag, out var isEndTag))
			{
				if (foundTag == tag)
				{
					return true;
				}

				throw new ParserException (string.Format ("Unexpected tag {0} found when expected end tag </{1}>", line, tag));
			}
			return false;
		}

		public static bool GetTag(string line, out string tag, out bool endTag)
		{
			endTag = false;
			tag = "";
			// e.g. "</INFO>" gives tag INFO with endTag true, and "<INFO>" gives INFO with endTag
			// false.
			if (line.StartsWith ("<") && line.EndsWith (">"))
			{
				tag = line.Substring (1, line.Length - 2);

				if (tag.StartsWith ("/"))
				{
					tag = tag.Substring (1);
					endTag = true;
				}
				return true;
			}
			return false;
		}

		public bool ReadLine()
		{
			// At end of stream Line becomes empty and false is returned, so a section without an
			// end tag simply ends there.
			if (!this.reader.EndOfStream)
			{
				this.line = this.reader.ReadLine ();

				if (this.IsEndTag (this.line, this.tag))
				{
					return false;
				}
				return true;
			}
			else
			{
				this.line = string.Empty;
				return false;
			}
		}

		private readonly StreamReader reader;
		private readonly string tag;
		private string line;
	}
}
