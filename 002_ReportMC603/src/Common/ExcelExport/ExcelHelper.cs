/*
 * Writes columns of values into a named sheet of an .xlsx workbook copied from a template, then
 * launches the result. InsertDataInExcel asks the user for a target path, copies the template
 * there and calls InsertAndSave, which runs UpdateCells and then starts a process for the file.
 * UpdateCells finds the sheet through GetWorksheetPartByName. For each value it gets or creates
 * the cell through InsertCellInWorksheet and writes it according to the value's runtime type. All
 * Open XML edits happen inside one SpreadsheetDocument opened for editing, which is disposed at
 * the end of UpdateCells.
 */
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Linq;
using Microsoft.Win32;

namespace ReportMC603.Common.ExcelExport
{
    class ExcelHelper
    {
        public static void InsertDataInExcel(List<ExcelColumn> columns, string suggestedFileName, string template, string sheetName)
        {
            SaveFileDialog saveFileDlg = new SaveFileDialog();
            saveFileDlg.Filter = "Excel Documents (*.xlsx)|*.xlsx";
            saveFileDlg.FileName = suggestedFileName + ".xlsx";
            // ShowDialog returns a nullable bool here. Cancelling or closing the dialog gives
            // false or null, and then nothing is copied or written.
            if (saveFileDlg.ShowDialog() == true)
            {
                try
                {
                    // The copy overwrites any existing file at the chosen path, so the template
                    // itself is not edited. A failure in copying, writing or launching is shown in
                    // a message box instead of propagating.
                    System.IO.File.Copy(template, saveFileDlg.FileName, true);
                    ExcelHelper.InsertAndSave(columns, saveFileDlg.FileName, sheetName);
                }
                catch (Exception ep)
                {
                    System.Windows.MessageBox.Show("Error :\r\n" + ep.Message);
                }
            }
        }

        public static void InsertAndSave(List<ExcelColumn> columns, string fileName, string sheetName)
        {
            ExcelHelper.UpdateCells(columns, fileName, sheetName);
            // This runs even when UpdateCells found no matching sheet and wrote nothing.
            var procStart = new ProcessStartInfo(fileName);
            procStart.WindowStyle = ProcessWindowStyle.Normal;
            Process.Start(procStart);
        }

        public static void UpdateCells(List<ExcelColumn> columns, string docName, string sheetName)
        {
            using (SpreadsheetDocument spreadSheetDocument =
             SpreadsheetDocument.Open(docName, true))
            {
                // A null result means no sheet has this name, so no cell is touched and the file
                // stays as copied from the template.
                WorksheetPart worksheetPart = ExcelHelper.GetWorksheetPartByName(spreadSheetDocument, sheetName);

                if (worksheetPart != null)
                {
                    for (int columnNum = 0; columnNum < columns.Count; columnNum++)
                    {
                        // A column whose list is null is skipped, and an empty list writes
                        // nothing.
                        if (columns[columnNum].arrValues != null)
                        {
                            for (uint rowOffset = 0; rowOffset < columns[columnNum].arrValues.Count; rowOffset++)
                            {
                                object value = columns[columnNum].arrValues[(int)rowOffset];

                                string colName = columns[columnNum].xCoordinate;
                                // Values run straight down from the column's start cell. A column
                                // starting at B5 puts its third value (offset 2) into B7.
                                uint rowIndex = columns[columnNum].yCoordinate + rowOffset;
                                Cell currentCell = ExcelHelper.InsertCellInWorksheet(colName, rowIndex, worksheetPart);
                                // A null value still gets its cell created, but any content the
                                // template already had in that cell is left as it was.
                                if (value != null)
                                {
                                    // Types are matched exactly on the runtime type. The order of
                                    // these branches only matters for the catch-all branch at the
                                    // end.
                                    if (value.GetType() == typeof(string))
                                    {
                                        currentCell.DataType = CellValues.InlineString;
                                        currentCell.InlineString = new InlineString() { Text = new DocumentFormat.OpenXml.Spreadsheet.Text() { Text = value.ToString() } };
                                    }
                                    else if (value.GetType() == typeof(bool))
                                    {
                                        // Booleans are stored as the text Yes or No, not as
                                        // spreadsheet TRUE/FALSE values.
                                        string boolStr = (bool)value ? "Yes" : "No";

                                        currentCell.DataType = CellValues.InlineString;
                                        currentCell.InlineString = new InlineString() { Text = new DocumentFormat.OpenXml.Spreadsheet.Text() { Text = boolStr } };
                                    }
                                    else if (value.GetType() == typeof(System.DateTime))
                                    {
                                        // No DataType is set, so the cell holds a plain number:
                                        // the OLE Automation date serial, for example 1 for 31 Dec
                                        // 1899. StyleIndex 1 points at the second cell format in
                                        // the template's styles, which decides how that number is
                                        // displayed.
                                        currentCell.StyleIndex = 1;
                                        currentCell.CellValue = new CellValue(((System.DateTime)value).ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    }
                                    else if (value.GetType() == typeof(decimal))
                                    {
                                        currentCell.DataType = CellValues.Number;
                                        // Invariant culture keeps a period as the decimal
                                        // separator, so 1.5 is stored as "1.5" whatever the
                                        // machine's locale is.
                                        currentCell.CellValue = new CellValue(((decimal)value).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    }
                                    else if (value.GetType() == typeof(double))
                                    {
                                        currentCell.DataType = CellValues.Number;
                                        currentCell.CellValue = new CellValue(((double)value).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    }
                                    else
                                    {
                                        // Other types are tried as whole numbers through their
                                        // text. An int 42 becomes the number 42, while a float 1.5
                                        // or an enum name fails the parse and is stored as text.
                                        long castLongVal;
                                        if (long.TryParse(value.ToString(), out castLongVal))
                                        {
                                            currentCell.DataType = CellValues.Number;
                                            currentCell.CellReference = colName + rowIndex.ToString();
                                            currentCell.CellValue = new CellValue(castLongVal.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        }
                                        else
                                        {
                                            currentCell.DataType = CellValues.InlineString;
                                            currentCell.InlineString = new InlineString() { Text = new DocumentFormat.OpenXml.Spreadsheet.Text() { Text = value.ToString() } };
                                        }
                                    }
                                }

                                // Save the worksheet.
                                worksheetPart.Worksheet.Save();
                            }
                        }
                    }

                    // Save the worksheet.
                    worksheetPart.Worksheet.Save();
                }
            }
        }

        // Given a column name, a row index, and a WorksheetPart, inserts a cell into the worksheet.
        // If the cell already exists, returns it.
        private static Cell InsertCellInWorksheet(string columnName, uint rowIndex, WorksheetPart worksheetPart)
        {
            Worksheet worksheet = worksheetPart.Worksheet;
            SheetData sheetData = worksheet.GetFirstChild<SheetData>();
            // Column "C" and row 5 give "C5", which is both the lookup key and the reference of a
            // new cell.
            string cellReference = columnName + rowIndex.ToString();

            // If the worksheet does not contain a row with the specified row index,
            // insert one.
            Row row;
            // An existing row with this index is reused. A new row goes before the first row with
            // a higher index, or at the end of sheetData if there is none, so rows stay in order.
            if (sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).Count() != 0)
            {
                row = sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).First();
            }
            else
            {
                row = new Row()
                {
                    RowIndex = rowIndex
                };
                // InsertBefore with a null reference element appends at the end. This covers the
                // case where no row has a higher index.
                sheetData.InsertBefore(row, sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex > rowIndex));
            }

            // If there is not a cell with the specified reference,
            //insert one.
            Cell refCell;
            // A cell is matched by reference text equal to cellReference, and the first match is
            // reused.
            if (row.Elements<Cell>().Where(c => c.CellReference.Value == columnName + rowIndex.ToString()).Count() > 0)
            {
                refCell = row.Elements<Cell>().Where(c => c.CellReference.Value == cellReference).First();
            }
            else
            {
                // Cells must be in sequential order according
                // to CellReference. Determine where to insert the new cell.
                Cell cellBefore = null;
                foreach (Cell cell in row.Elements<Cell>())
                {
                    // Every reference in one row ends with the same row number. So equal length
                    // means the same count of column letters, and then alphabetical order is
                    // column order. In a row holding B5 and D5, a new C5 goes before D5.
                    if (cell.CellReference.Value.Length == cellReference.Length)
                        if (string.Compare(cell.CellReference.Value, cellReference, true) > 0)
                        {
                            // The first greater cell is the insertion point. If none is found,
                            // cellBefore stays null and the new cell is appended after all
                            // existing cells.
                            cellBefore = cell;
                            break;
                        }
                }

                Cell newCell = new Cell();
                newCell.CellReference = cellReference;
                row.InsertBefore(newCell, cellBefore);

                // Each newly created cell is saved here right away. UpdateCells saves again after
                // writing the value.
                worksheet.Save();
                refCell = newCell;
            }
            return refCell;
        }


        // Given a document name, a worksheetId, returns worksheetPart
        private static WorksheetPart GetWorksheetPartByName(SpreadsheetDocument document, string sheetName)
        {
            // Looks up the sheet by its display name in the workbook's sheet list. If several
            // sheets share the name, the first one is used.
            IEnumerable<Sheet> sheets =
               document.WorkbookPart.Workbook.GetFirstChild<Sheets>().
               Elements<Sheet>().Where(s => s.Name == sheetName);

            if (sheets.Count() == 0)
            {
                // The specified worksheet does not exist.
                return null;
            }

            // The sheet entry holds only a relationship id. The workbook part resolves that id to
            // the part holding the cell data, and the cast expects that part to be a worksheet.
            string relationshipId = sheets.First().Id.Value;
            WorksheetPart worksheetPart = (WorksheetPart)
                 document.WorkbookPart.GetPartById(relationshipId);
            return worksheetPart;
        }
    }
}
