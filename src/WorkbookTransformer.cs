/*
 * Fills a workbook template with data from a tagged text export. LoadTemplate must run first,
 * because it creates the workbook that every other method writes to. ReadCresusData then scans the
 * file for section tags and hands each section to a writer method, which reads the section's lines
 * through a TaggedFileReader and writes them to a sheet. SaveAs writes the result. Most sections
 * refill a hidden sheet created or cleared by GetOrCreateEmptyWorksheet. Detail sections write
 * below a three-row header kept from the template, and are skipped when the template lacks their
 * sheet.
 */
using ClosedXML.Excel;
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace Quanotra.ExcelGen
{
	public class WorkbookTransformer: IDisposable
	{
		public WorkbookTransformer()
		{
		}

		public void LoadTemplate(string templatePath)
		{
			Console.WriteLine ("Loading template {0}", templatePath);

			// The stream stays open after loading and is closed only by Dispose.
			// FileShare.ReadWrite lets the template open even while another process has it open
			// for writing.
			templateStream = File.Open (templatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

			Stopwatch timer = new Stopwatch ();
			timer.Start ();

			workbook = new XLWorkbook (templateStream);

			Console.WriteLine ("Read Excel template in {0} ms", timer.ElapsedMilliseconds);
		}

		public void SaveAs(string outputPath)
		{
			// Saving goes to a temp file first, so a failed save leaves any existing output in
			// place and deletes the partial temp file.
			var tempFile = Path.GetTempFileName ();
			Console.WriteLine ("Writing {0}", outputPath);
			Stopwatch timer = new Stopwatch ();
			timer.Start ();

			try
			{
				workbook.SaveAs (tempFile);
			}
			catch
			{
				File.Delete (tempFile);
				throw;
			}

			Console.WriteLine ("Written Excel workbook in {0} ms", timer.ElapsedMilliseconds);

			// File.Move fails if the target exists, so the old output is deleted once the new
			// workbook is written.
			if (File.Exists (outputPath))
			{
				File.Delete (outputPath);
			}

			File.Move (tempFile, outputPath);
		}

		public void ReadCresusData(string cresusDataPath)
		{
			Console.WriteLine("Loading {0}", cresusDataPath);
			// Code page 1252 is not built into .NET Core; registering the provider makes
			// Encoding.GetEncoding(1252) available.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			using (var cresusDataFile = new StreamReader(cresusDataPath, Encoding.GetEncoding(1252))) // HACK: Deal with Cresus special characters e.g. use windows-1252 encoding
			{
				this.ReadCresusDataFromStream(cresusDataFile);
			}
		}
		/// <summary>
		/// Lines outside any section are skipped. Each opening tag hands the same reader to
		/// ProcessSection, which consumes lines through the matching closing tag before scanning
		/// resumes. A closing tag found at this level throws.
		/// </summary>
		private void ReadCresusDataFromStream(StreamReader reader)
		{
			while (!reader.EndOfStream)
			{
				string line = reader.ReadLine();
				if (TaggedFileReader.GetTag (line, out var tag, out var isEnd))
				{
					if (isEnd)
					{
						throw new ParserException(string.Format("Illegal start tag {0}", line));
					}
					this.ProcessSection(reader, tag);
				}
			}
		}
		/// <summary>
		/// Maps each section tag to its writer and target sheet, e.g. NATURES72 goes to COMPTA72.
		/// An unknown tag throws ParserException, which aborts the whole conversion.
		/// </summary>
		private void ProcessSection(StreamReader reader, string tag)
		{
			Console.Write("Processing {0} ", tag);
			switch (tag)
			{
				case "NATURES":
					this.ProcessNatures(reader, "COMPTA", tag);
					return;
				case "NATURES71":
					this.ProcessNatures(reader, "COMPTA71", tag);
					return;
				case "NATURES72":
					this.ProcessNatures(reader, "COMPTA72", tag);
					return;
				case "NATURES73":
					this.ProcessNatures(reader, "COMPTA73", tag);
					return;
				case "NATURES7101":
					this.ProcessNatures(reader, "COMPTA7101", tag);
					return;
				case "NATURES7201":
					this.ProcessNatures(reader, "COMPTA7201", tag);
					return;
				case "NATURES7301":
					this.ProcessNatures(reader, "COMPTA7301", tag);
					return;
				case "NATURESGEN":
					this.ProcessNatures(reader, "COMPTAGEN", tag);
					return;
				case "TEXTS":
					this.ProcessTexts(reader, tag);
					break;
				case "FUNCTIONS":
					this.ProcessFonctions(reader, tag);
					return;
				case "INFO":
					this.ProcessInfo(reader, tag);
					break;
				case "INFOTEXTS":
					this.ProcessInfoTexts(reader, tag);
					break;
				case "SYSTEMINFO":
					this.ProcessSystemInfo(reader, tag);
					break;
				case "FUNCTIONSDETAIL":
					this.ProcessFunctionDetails(reader, tag, "_EP_FUNCTIONSDETAIL", false);
					return;
				case "FUNCTIONSDETAILINVEST":
					this.ProcessFunctionDetails(reader, tag, "_EP_FUNCTIONDETAILINVEST", false);
					return;
				case "NATURESDETAIL":
					this.ProcessFunctionDetails(reader, tag, "_EP_NATURESDETAIL", true);
					return;
				case "NATURESDETAILINVEST":
					this.ProcessFunctionDetails(reader, tag, "_EP_NATURESDETAILINVEST", true);
					return;
				case "FUNCTIONSGROUP":
					this.ProcessFunctionsGroup(reader, tag);
					return;
				case "FUNCTIONSGROUPINVEST":
					this.ProcessFunctionsGroup(reader, tag);
					return;
				case "BILANDETAIL":
					this.ProcessBilanDetails(reader, tag);
					return;
				case "NATURESALL":
					this.ProcessNatures(reader, "NATURESALL", "NATURESALL");
					return;
				case "COMPTA":
					this.ProcessCompta(reader, "COMPTA");
					return;
				case "COMPTATEXTS":
					this.ProcessComptaTexts(reader, "COMPTATEXTS");
					return;
				default:
					throw new ParserException(string.Format("Unknown tag {0}", tag));
			}
		}
		/// <summary>
		/// Collects all rows first, then writes them from row 1: number in column A, name in B, and
		/// amounts from column C on. The printed count here and in the other writers is the next
		/// free row, one more than the rows written.
		/// </summary>
		private void ProcessNatures(StreamReader reader, string worksheetname, string tag)
		{
			var natures = new List<Nature> ();
			var tagReader = new TaggedFileReader (reader, tag);
			while (tagReader.ReadLine ())
			{
				natures.Add (new Nature (tagReader.Line));
			}

			int line = 1;
			var natureTab = workbook.GetOrCreateEmptyWorksheet (worksheetname);
			foreach (Nature nature in natures)
			{
				natureTab.Cell (line, 1).SetValue (nature.Numero);
				natureTab.Cell (line, 2).SetValue (nature.Nom);

				int montantcolumn = 0;
				foreach (var montant in nature.Montants)
				{
					natureTab.Cell (line, montantcolumn + 3).SetValue (montant);
					montantcolumn++;
				}
				line++;
			}
			Console.WriteLine ("{0} lines", line);
		}
		private void ProcessTexts(StreamReader reader, string tag)
		{
			int line = 1;
			var textTab = workbook.GetOrCreateEmptyWorksheet ("TEXT");

			var tagReader = new TaggedFileReader (reader, tag);
			while (tagReader.ReadLine ())
			{
				var data = tagReader.Line.SplitTabbedLine ();
				textTab.Cell (line, 1).Value = data[0];
				if (data.Length>1)
				{
					textTab.Cell (line, 2).Value = data[1];
					// The parsed first field replaces the row counter. A row numbered 12 is
					// written where the counter stood, and the next row goes to row 13. A
					// non-numeric first field sets the counter to 0, which sends the next row to
					// row 1.
					int.TryParse (data[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out line);
					// Keyed by the parsed number; a repeated number makes Add throw and aborts the
					// conversion.
					textDictionary.Add (line, data[1]);
				}
				++line;
			}
			Console.WriteLine ("{0} lines", line);
		}
		private void ProcessComptaTexts(StreamReader reader, string tag)
		{
			int line = 1;
			var textTab = workbook.GetOrCreateEmptyWorksheet ("COMPTATEXTS");

			var tagReader = new TaggedFileReader (reader, tag);
			while (tagReader.ReadLine ())
			{
				var data = tagReader.Line.SplitTabbedLine ();
				textTab.Cell (line, 1).Value = data[0];
				if (data.Length>1)
				{
					textTab.Cell (line, 2).Value = data[1];
					// Same row numbering and dictionary rules as ProcessTexts, kept in a separate
					// dictionary.
					int.TryParse (data[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out line);
					textComptaDictionary.Add (line, data[1]);
				}
				++line;
			}
			Console.WriteLine ("{0} lines", line);
		}
		private void ProcessCompta(StreamReader reader, string tag)
		{
			int line = 1;
			var tagReader = new TaggedFileReader (reader, tag);
			var comptaTab = workbook.GetOrCreateEmptyWorksheet (tag);

			while (tagReader.ReadLine ())
			{
				var data = tagReader.Line.SplitTabbedLine ();

				// Columns A and B are written as text, and all later columns as numbers.
				int i = 1;
				foreach (var element in data)
				{
					if (i <= 2)
					{
						// The type is set both before and after SetValue, so the cell ends with
						// the chosen type whatever SetValue assigns from the string.
						comptaTab.Cell (line, i).SetDataType (XLDataType.Text);
					}
					else
					{
						comptaTab.Cell (line, i).SetDataType (XLDataType.Number);
					}
					comptaTab.Cell (line, i).SetValue (element);
					if (i <= 2)
					{
						comptaTab.Cell (line, i).SetDataType (XLDataType.Text);
					}
					else
					{
						comptaTab.Cell (line, i).SetDataType (XLDataType.Number);
					}
					i++;

				}
				line++;
			}
			Console.WriteLine ("{0} lines", line);
		}
		private void ProcessFunctionsGroup(StreamReader reader, string tag)
		{
			int line = 1;
			var tagReader = new TaggedFileReader(reader, tag);
			var groupTab = workbook.GetOrCreateEmptyWorksheet (tag);

			while (tagReader.ReadLine())
			{

				var data = tagReader.Line.SplitTabbedLine ();

				int i = 1;
				foreach (var element in data)
				{
					// Only column A is forced to text; other cells keep whatever type SetValue
					// gives them.
					if (i <= 1)
					{
						groupTab.Cell (line, i).SetDataType (XLDataType.Text);
					}
					groupTab.Cell (line, i).SetValue (element);
					if (i <= 1)
					{
						groupTab.Cell (line, i).SetDataType (XLDataType.Text);
					}
					i++;
				}
				line++;
			}
			Console.WriteLine("{0} lines", line);
		}

		/// <summary>
		/// Keeps the header block A1:H3. Each cell's formula, or else its text, is saved; then all
		/// contents are cleared and restored, with text taking precedence and empty cells left
		/// empty. Only contents are cleared, so formatting stays. The arrays are large enough for
		/// indexes starting at 1.
		/// </summary>
		private void ClearAllButHeader(IXLWorksheet worksheet)
		{
			var savedValues = new string[4, 10];
			var savedFormulas = new string[4, 10];

			for (int i = 1; i<=3; i++)
			{
				for (int j = 1; j<=8; j++)
				{
					var cell = worksheet.Cell (i, j);

					if (cell.HasFormula)
					{
						savedFormulas[i, j] = cell.FormulaA1;
					}
					else
					{
						savedValues[i, j] = cell.GetString ();
					}
				}
			}


			worksheet.Clear (XLClearOptions.Contents);

			for (int i = 1; i<=3; i++)
			{
				for (int j = 1; j<=8; j++)
				{
					var value = savedValues[i, j];
					var formula = savedFormulas[i, j];

					if (value != null && value.Length>0)
					{
						worksheet.Cell (i, j).SetValue (value);
					}
					else if (formula != null && formula.Length>0)
					{
						worksheet.Cell (i, j).SetFormulaA1 (formula);
					}
				}
			}
		}

		private void ProcessFunctionDetails(StreamReader reader, string tag, string exceltabname, bool parnatures)
		{
			// Data starts at row 4, under the header kept by ClearAllButHeader.
			int line = 4;
			bool first = true;
			var tagReader = new TaggedFileReader (reader, tag);

			if (!workbook.TryGetWorksheet(exceltabname, out var detailTab))
			{
				var oldColor = Console.ForegroundColor;
				Console.ForegroundColor = ConsoleColor.Cyan;
				Console.WriteLine ();
				Console.WriteLine ("Warning: skipping tag {0}, sheet \"{1}\", not found", tag, exceltabname);
				Console.ForegroundColor = oldColor;

				while (tagReader.ReadLine ()) ;
				return;
			}
			ClearAllButHeader (detailTab);

			detailTab.Visibility = XLWorksheetVisibility.Hidden;

			// read next line
			while (tagReader.ReadLine ())
			{
				var data = tagReader.Line.SplitTabbedLine ();
				int i = 1;
				bool bold = false;
				foreach (var element in data)
				{

					string value = element;
					// The first field decides the row kind. With a dot it is a plain detail row,
					// and unless parnatures is set, the part up to the first dot is dropped (e.g.
					// 310.3000 becomes 3000). Without a dot it is a bold group row. A blank row
					// goes before a group that follows a detail row, but not before the first
					// group or between consecutive groups: 310, 310.3000 and 311 land on rows 4, 5
					// and 7.
					if (i==1)
					{
						int index = value.IndexOf ('.');
						if (index >= 0)
						{
							if (!parnatures)
							{
								value = value.Substring (index + 1);
							}
							first = false;
							bold = false;
						}
						else
						{
							if (!first)
							{
								line++;
							}
							bold = true;
							first = true;
						}
					}


					// Handle excel by inserting the data as text, to avoid losing information about leading zeros
					if (i <= 2)
					{
						detailTab.Cell (line, i).SetValue (value);
						detailTab.Cell (line, i).SetDataType (XLDataType.Text);
					}
					else
					{
						// Later fields become numbers shown with two decimals and a thousands
						// separator.
						detailTab.Cell (line, i).SetValue (value);
						detailTab.Cell (line, i).SetDataType (XLDataType.Number);
						detailTab.Cell (line, i).Style.NumberFormat.SetNumberFormatId ((int) XLPredefinedFormat.Number.Precision2WithSeparator);
					}

					detailTab.Cell (line, i).Style.Font.SetBold (bold);
					i++;
				}
				line++;
			}
			Console.WriteLine ("{0} lines", line);
		}

		private void ProcessBilanDetails(StreamReader reader, string tag)
		{
			// Rows also start at 4, below the kept header.
			int line = 4;
			bool first = false;
			var tagReader = new TaggedFileReader (reader, tag);

			if (!workbook.TryGetWorksheet ("_EP_BILANDETAIL", out var bilanTab))
			{
				var oldColor = Console.ForegroundColor;
				Console.ForegroundColor = ConsoleColor.Cyan;
				Console.WriteLine ();
				Console.WriteLine ("Warning: skipping tag {0}, sheet \"{1}\", not found", tag, "_EP_BILANDETAIL");
				Console.ForegroundColor = oldColor;

				while (tagReader.ReadLine ()) ;
				return;
			}
			bilanTab.Visibility = XLWorksheetVisibility.Hidden;

			this.ClearAllButHeader (bilanTab);


			// read next line
			while (tagReader.ReadLine ())
			{
				var data = tagReader.Line.SplitTabbedLine ();

				int i = 1;

				// The third field is a flag: "1" marks a bold row. The flag itself is never
				// written, so the fields after it move one column left. A line with fewer than
				// three fields throws.
				bool bold = data[2] == "1";
				// Since first starts false, even the first bold row gets a blank row above it and
				// lands on row 5. Consecutive bold rows are not separated.
				if (bold && !first)
				{
					line++;
				}
				first = bold;

				for (int k = 0; k<data.Length; k++)
				{
					if (k==2)
					{
						continue;
					}
					string value = data[k];
					if (i==1)
					{
						int index = value.IndexOf ('.');
						// Only a dot at the very start of the first field is removed, e.g. .123
						// becomes 123.
						if (index == 0)
						{
							value = value.Substring (index + 1);
						}
					}


					// Handle excel by inserting the keyword as text, to avoid losing information about leading zeros
					if (i <= 2)
					{
						bilanTab.Cell (line, i).SetValue (value);
						bilanTab.Cell (line, i).SetDataType (XLDataType.Text);
					}
					else
					{
						bilanTab.Cell (line, i).SetValue (value);
						bilanTab.Cell (line, i).SetDataType (XLDataType.Number);
						bilanTab.Cell (line, i).Style.NumberFormat.SetNumberFormatId ((int) XLPredefinedFormat.Number.Precision2WithSeparator);
					}
					bilanTab.Cell (line, i).Style.Font.SetBold (bold);
					i++;
				}
				line++;
			}
			Console.WriteLine ("{0} lines", line);
		}

		private void ProcessFonctions(StreamReader reader, string tag)
		{
			int line = 1;

			var tagReader = new TaggedFileReader(reader, tag);
			// FUNCTIONS data goes to the FONCTIONS sheet, with only column A forced to text.
			var functionsTab = workbook.GetOrCreateEmptyWorksheet ("FONCTIONS");
			while (tagReader.ReadLine())
			{
				var data = tagReader.Line.SplitTabbedLine();
				int i = 1;
				foreach (var element in data)
				{
					if (i <= 1)
					{
						functionsTab.Cell (line, i).SetDataType (XLDataType.Text);
					}
					functionsTab.Cell (line, i).SetValue (element);
					if (i <= 1)
					{
						functionsTab.Cell (line, i).SetDataType (XLDataType.Text);
					}
					i++;
				}
				line++;
			}

			Console.WriteLine("{0} lines", line);
		}

		private void ProcessInfo(StreamReader reader, string tag)
		{
			int line = 1;

			var tagReader = new TaggedFileReader(reader, tag);
			// INFO rows go to the MCHDATA sheet, with each field assigned as a plain value.
			var infoTab = workbook.GetOrCreateEmptyWorksheet ("MCHDATA");

			while (tagReader.ReadLine ())
			{

				var data = tagReader.Line.SplitTabbedLine();
				int i = 1;

				foreach (var element in data)
				{
					infoTab.Cell (line, i).Value = element;
					i++;
				}
				line++;
			}

			Console.WriteLine("{0} lines", line);
		}

		private void ProcessInfoTexts(StreamReader reader, string tag)
		{
			int line = 1;

			var tagReader = new TaggedFileReader(reader, tag);
			var infoTextsTab = workbook.GetOrCreateEmptyWorksheet ("INFOTEXTS");

			while (tagReader.ReadLine ())
			{

				var data = tagReader.Line.SplitTabbedLine();
				int i = 1;
				foreach (var element in data)
				{
					infoTextsTab.Cell (line, i).SetDataType (XLDataType.Text);
					infoTextsTab.Cell (line, i).Value = "'" + element;
					infoTextsTab.Cell (line, i).SetDataType (XLDataType.Text);
					i++;
				}
				line++;
			}

			Console.WriteLine("{0} lines", line);
		}

		private void ProcessSystemInfo(StreamReader reader, string tag)
		{
			int line = 1;

			var tagReader = new TaggedFileReader(reader, tag);
			var systemInfoTab = workbook.GetOrCreateEmptyWorksheet ("SYSTEMINFO");

			while (tagReader.ReadLine ())
			{

				var data = tagReader.Line.SplitTabbedLine();
				int i = 1;
				foreach (var element in data)
				{
					// Every SYSTEMINFO field is stored as text.
					systemInfoTab.Cell (line, i).Value = element;
					systemInfoTab.Cell (line, i).SetDataType (XLDataType.Text);
					i++;
				}
				line++;
			}

			Console.WriteLine("{0} lines", line);
		}

		/// <summary>
		/// Filled by the TEXTS and COMPTATEXTS sections, keyed by the number in each row's first
		/// field.
		/// </summary>
		private readonly Dictionary<int, string> textDictionary = new Dictionary<int, string>();
		private readonly Dictionary<int, string> textComptaDictionary = new Dictionary<int, string>();

		/// <summary>
		/// Null until LoadTemplate runs; every section writer and SaveAs use it.
		/// </summary>
		private XLWorkbook workbook;
		private FileStream templateStream;

		#region IDisposable Members

		/// <summary>
		/// Closes the template stream opened by LoadTemplate; a second call finds it null and does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			if (this.templateStream != null)
			{
				this.templateStream.Close ();
				this.templateStream = null;
			}
		}
		#endregion
	}
}
