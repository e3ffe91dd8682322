// Stand-in for the xlsgen Excel writer, a COM library that Mono cannot reach: the workbook is an
// NPOI HSSF workbook, written as an .xls file on Close. Rows and columns count from 1.
using System;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace xlsgen
{
	public interface IXlsWorkbook
	{
		IXlsWorksheet AddWorksheet(string name);
		void Close();
	}

	public interface IXlsWorksheet
	{
		void set_Label(int row, int column, string value);
		void set_Number(int row, int column, int value);
		void set_Float(int row, int column, double value);
		/// <summary>A date in the current culture's format; a text that is no date throws.</summary>
		void set_Date(int row, int column, string value);
	}

	public class CoXlsEngine
	{
		public IXlsWorkbook New(string fileName)
		{
			return new Workbook(fileName);
		}

		private class Workbook : IXlsWorkbook
		{
			private readonly string _fileName;
			private readonly HSSFWorkbook _workbook	= new HSSFWorkbook();

			public Workbook(string fileName)
			{
				_fileName	= fileName;
			}

			public IXlsWorksheet AddWorksheet(string name)
			{
				return new Worksheet(_workbook.CreateSheet(name));
			}

			public void Close()
			{
				using (System.IO.FileStream file = System.IO.File.Create(_fileName))
					_workbook.Write(file);
			}
		}

		private class Worksheet : IXlsWorksheet
		{
			private readonly ISheet _sheet;
			private ICellStyle _dateStyle;

			public Worksheet(ISheet sheet)
			{
				_sheet	= sheet;
			}

			public void set_Label(int row, int column, string value)
			{
				Cell(row, column).SetCellValue(value);
			}

			public void set_Number(int row, int column, int value)
			{
				Cell(row, column).SetCellValue(value);
			}

			public void set_Float(int row, int column, double value)
			{
				Cell(row, column).SetCellValue(value);
			}

			public void set_Date(int row, int column, string value)
			{
				DateTime date	= DateTime.Parse(value);
				if (_dateStyle == null)
				{
					_dateStyle				= _sheet.Workbook.CreateCellStyle();
					_dateStyle.DataFormat	= HSSFDataFormat.GetBuiltinFormat("m/d/yy h:mm");
				}
				ICell cell		= Cell(row, column);
				cell.CellStyle	= _dateStyle;
				cell.SetCellValue(date);
			}

			private ICell Cell(int row, int column)
			{
				IRow sheetRow	= _sheet.GetRow(row - 1) ?? _sheet.CreateRow(row - 1);
				return sheetRow.GetCell(column - 1) ?? sheetRow.CreateCell(column - 1);
			}
		}
	}
}
