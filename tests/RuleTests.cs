/*
 * Checks the rules of Nature directly, then how each tagged data section lands in the workbook:
 * target sheet, row, text or number type, bold and visibility. Each conversion test writes a
 * section through Files, and tests that need existing template sheets add them with the Files
 * callback.
 */
using ClosedXML.Excel;
using Xunit;

namespace Quanotra.ExcelGen.Tests
{
	public class RuleTests
	{
		[Fact]
		public void NatureSubNaturesAndAmounts()
		{
			var parent = new Nature ("3000\tSalaires\t1,000.5\t2");

			// A sub-nature is the parent number followed by a point and two digits, so 3000.01
			// qualifies and 3001.01, 3000.1 and 30000 do not.
			Assert.True (new Nature ("3000.01\tx").IsSubNatureOf (parent));
			Assert.False (new Nature ("3001.01\tx").IsSubNatureOf (parent));
			Assert.False (new Nature ("3000.1\tx").IsSubNatureOf (parent));
			Assert.False (new Nature ("30000\tx").IsSubNatureOf (parent));

			var sum = new Nature ("3000.01\tx\t1\t2");
			// Amounts add position by position, and the parent's 1,000.5 reads as 1000.5, so the
			// sums are 1 + 1000.5 = 1001.5 and 2 + 2 = 4.
			sum.AddMontants (parent);
			Assert.Equal (new[] { 1001.5, 4.0 }, sum.Montants);
		}

		[Fact]
		public void NaturesFillNumberNameAndAmounts()
		{
			// NATURES71 fills sheet COMPTA71. The number keeps its leading zero as text, and the
			// unparsable n/a amount becomes 0.
			using (var workbook = new Files ("<NATURES71>\n0300\tImpôts\t12.5\tn/a\n</NATURES71>\n").Convert ())
			{
				var sheet = workbook.Worksheet ("COMPTA71");
				Assert.Equal ("0300", sheet.Cell ("A1").GetString ());
				Assert.Equal ("Impôts", sheet.Cell ("B1").GetString ());
				Assert.Equal (12.5, sheet.Cell ("C1").GetDouble ());
				Assert.Equal (0.0, sheet.Cell ("D1").GetDouble ());
			}
		}

		[Theory]
		[InlineData ("TEXTS", "TEXT")]
		[InlineData ("COMPTATEXTS", "COMPTATEXTS")]
		public void TextKeyMovesNextRows(string tag, string sheetName)
		{
			// The keyed line's text lands in B1, and the line after key 5 lands in row 6. TEXTS
			// maps to sheet TEXT, while COMPTATEXTS keeps its name.
			using (var workbook = new Files ($"<{tag}>\n5\tcinq\nsuite\n</{tag}>\n").Convert ())
			{
				var sheet = workbook.Worksheet (sheetName);
				Assert.Equal ("cinq", sheet.Cell ("B1").GetString ());
				Assert.Equal ("suite", sheet.Cell ("A6").GetString ());
			}
		}

		[Fact]
		public void ComptaKeepsTextColumnsThenNumbers()
		{
			// The first two columns keep their leading zeros as text. Only the third column
			// becomes a number.
			using (var workbook = new Files ("<COMPTA>\n0100\t012\t1500.25\n</COMPTA>\n").Convert ())
			{
				var sheet = workbook.Worksheet ("COMPTA");
				Assert.Equal ("0100", sheet.Cell ("A1").GetString ());
				Assert.Equal ("012", sheet.Cell ("B1").GetString ());
				Assert.Equal (XLDataType.Number, sheet.Cell ("C1").DataType);
				Assert.Equal (1500.25, sheet.Cell ("C1").GetDouble ());
			}
		}

		[Fact]
		public void DetailSectionsKeepHeaderAndMarkHeadings()
		{
			var data = "<FUNCTIONSDETAIL>\n0\tAdministration\t10\n0.012\tExécutif\t4\n1\tOrdre\t6\n10\tSécurité\t6\n</FUNCTIONSDETAIL>\n"
				+ "<NATURESDETAILINVEST>\n5040.00\tBâtiments\t1\n</NATURESDETAILINVEST>\n"
				+ "<NATURESDETAIL>\n3000.01\tIndemnités\t2\n</NATURESDETAIL>\n";
			// Each template sheet gets header content in rows 1 to 3 and a stale value in row 12.
			// The test shows the header is kept and the old data below it is cleared.
			var files = new Files (data, template =>
			{
				foreach (var name in new[] { "_EP_FUNCTIONSDETAIL", "_EP_NATURESDETAIL" })
				{
					var sheet = template.Worksheets.Add (name);
					sheet.Cell ("A1").Value = "Header";
					sheet.Cell ("C3").FormulaA1 = "SUM(C4:C20)";
					sheet.Cell ("A12").Value = "stale";
				}
			});

			using (var workbook = files.Convert ())
			{
				var functions = workbook.Worksheet ("_EP_FUNCTIONSDETAIL");
				Assert.Equal (XLWorksheetVisibility.Hidden, functions.Visibility);
				Assert.Equal ("Header", functions.Cell ("A1").GetString ());
				Assert.Equal ("SUM(C4:C20)", functions.Cell ("C3").FormulaA1);
				Assert.True (functions.Cell ("A12").IsEmpty ());
				// Data starts at row 4. Top-level 0 is bold, and 0.012 loses its point to become
				// 012, not bold. Blank row 6 precedes heading 1, and 10 follows it directly.
				Assert.Equal ("0", functions.Cell ("A4").GetString ());
				Assert.True (functions.Cell ("A4").Style.Font.Bold);
				Assert.Equal ("012", functions.Cell ("A5").GetString ());
				Assert.False (functions.Cell ("A5").Style.Font.Bold);
				Assert.Equal (4.0, functions.Cell ("C5").GetDouble ());
				Assert.True (functions.Cell ("A6").IsEmpty ());
				Assert.Equal ("1", functions.Cell ("A7").GetString ());
				Assert.Equal ("10", functions.Cell ("A8").GetString ());

				// There is no matching template sheet, so no sheet is created for this section.
				Assert.False (workbook.TryGetWorksheet ("_EP_NATURESDETAILINVEST", out _));
				Assert.Equal ("3000.01", workbook.Worksheet ("_EP_NATURESDETAIL").Cell ("A4").GetString ());
			}
		}

		[Fact]
		public void BilanDetailDropsBoldFlag()
		{
			var files = new Files ("<BILANDETAIL>\n1\tActif\t1\t100\n.10\tCaisse\t0\t40\n</BILANDETAIL>\n",
				template => template.Worksheets.Add ("_EP_BILANDETAIL"));

			using (var workbook = files.Convert ())
			{
				var sheet = workbook.Worksheet ("_EP_BILANDETAIL");
				// Data starts at row 5 here. The third column, 1 or 0, sets bold and is dropped,
				// so the amount moves into C and D stays empty. .10 is written as 10.
				Assert.Equal ("1", sheet.Cell ("A5").GetString ());
				Assert.True (sheet.Cell ("A5").Style.Font.Bold);
				Assert.Equal (100.0, sheet.Cell ("C5").GetDouble ());
				Assert.True (sheet.Cell ("D5").IsEmpty ());
				Assert.Equal ("10", sheet.Cell ("A6").GetString ());
				Assert.False (sheet.Cell ("A6").Style.Font.Bold);
				Assert.Equal (40.0, sheet.Cell ("C6").GetDouble ());
			}
		}

		[Fact]
		public void InfoTextsStayTextInNewOrClearedHiddenSheets()
		{
			// INFOTEXTS gets a new hidden sheet. The existing SYSTEMINFO is cleared, which empties
			// Z9, and is then hidden.
			var files = new Files ("<INFOTEXTS>\n007\tPréambule\n</INFOTEXTS>\n<SYSTEMINFO>\nVersion\t12\n</SYSTEMINFO>\n",
				template => template.Worksheets.Add ("SYSTEMINFO").Cell ("Z9").Value = "stale");

			using (var workbook = files.Convert ())
			{
				var texts = workbook.Worksheet ("INFOTEXTS");
				Assert.Equal (XLWorksheetVisibility.Hidden, texts.Visibility);
				Assert.Equal (XLDataType.Text, texts.Cell ("A1").DataType);
				Assert.Equal ("007", texts.Cell ("A1").GetString ());
				Assert.Equal ("Préambule", texts.Cell ("B1").GetString ());

				var system = workbook.Worksheet ("SYSTEMINFO");
				Assert.Equal (XLWorksheetVisibility.Hidden, system.Visibility);
				Assert.True (system.Cell ("Z9").IsEmpty ());
				Assert.Equal ("Version", system.Cell ("A1").GetString ());
			}
		}
	}
}
