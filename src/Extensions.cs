/*
 * Helper extensions for ClosedXML workbooks and tab-separated lines: a sheet lookup that returns
 * null instead of throwing, a tab splitter, and a helper that yields an empty, hidden worksheet,
 * either new or reused.
 */
using ClosedXML.Excel;
using System;

namespace Quanotra.ExcelGen
{
	public static class Extensions
	{
		public static IXLWorksheet WorksheetSafe(this XLWorkbook source, string name)
		{
			try
			{
				return source.Worksheet (name);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static string[] SplitTabbedLine(this string str)
		{
			// StringSplitOptions.None keeps empty fields, so "a\t\tb" gives three items and fields
			// keep their column positions.
			return str.Split (new[] { '\t' }, StringSplitOptions.None);
		}

		public static IXLWorksheet GetOrCreateEmptyWorksheet(this XLWorkbook workbook, string worksheetname)
		{
			if (!workbook.TryGetWorksheet (worksheetname, out var sheet))
			{
				// Create new sheet
				workbook.Worksheets.Add (worksheetname);
				sheet = workbook.Worksheet (worksheetname);
				Console.Write ("(created) ");
			}
			else
			{
				// else clear the sheet
				sheet.Clear (XLClearOptions.All);
			}

			sheet.Visibility = XLWorksheetVisibility.Hidden;

			return sheet;
		}

	}
}
