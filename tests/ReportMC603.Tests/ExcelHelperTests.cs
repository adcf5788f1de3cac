/*
 * Writes typed values into a copy of each shipped template with ExcelHelper.UpdateCells, then
 * opens the copy with the Open XML SDK. It checks the sheet name, each cell's data type and text,
 * the row order and the date cell's style. The copy gets a fresh temp name and is deleted in
 * finally, so the template in the output folder stays unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ReportMC603.Common;
using ReportMC603.Common.ExcelExport;
using Xunit;

namespace ReportMC603.Tests
{
    public class ExcelHelperTests
    {
        [Theory]
        [InlineData("TemplateHeat603.xlsx", "ЦО")]
        [InlineData("TemplateHotWater603.xlsx", "ГВС")]
        public void UpdateCells_WritesTypedValuesIntoShippedTemplate(string templateName, string sheetName)
        {
            string template = Path.Combine(AppContext.BaseDirectory, "Templates", templateName);
            string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            File.Copy(template, fileName);
            try
            {
                DateTime date = new DateTime(2024, 3, 15);
                // A column with several values fills down from its start cell: 12.5 goes to I12
                // and -0.25 to I13.
                List<ExcelColumn> columns = new List<ExcelColumn>()
                {
                    new ExcelColumn(new List<object>() { "Абонент 12345678" }, "BC3"),
                    new ExcelColumn(new List<object>() { 12.5m, -0.25m }, "I12"),
                    new ExcelColumn(new List<object>() { 24 }, "AY12"),
                    new ExcelColumn(new List<object>() { date }, "A12"),
                    new ExcelColumn(new List<object>() { "Итого" }, "A5")
                };

                ExcelHelper.UpdateCells(columns, fileName, sheetName);

                using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, false))
                {
                    WorkbookPart workbookPart = document.WorkbookPart;
                    // Single requires each template to hold exactly one sheet, named as passed in.
                    Sheet sheet = workbookPart.Workbook.Descendants<Sheet>().Single();
                    Assert.Equal(sheetName, sheet.Name.Value);
                    WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id.Value);
                    // ToDictionary throws on a repeated reference, so this also checks that each
                    // cell appears only once.
                    Dictionary<string, Cell> cells = worksheetPart.Worksheet.Descendants<Cell>()
                        .ToDictionary(c => c.CellReference.Value);

                    // Strings are stored inline in the cell, not in the shared string table.
                    Assert.Equal(CellValues.InlineString, cells["BC3"].DataType.Value);
                    Assert.Equal("Абонент 12345678", cells["BC3"].InlineString.Text.Text);

                    Assert.Equal(CellValues.Number, cells["I12"].DataType.Value);
                    // Number cell text uses '.' as the decimal separator, as SpreadsheetML
                    // requires.
                    Assert.Equal("12.5", cells["I12"].CellValue.Text);
                    Assert.Equal("-0.25", cells["I13"].CellValue.Text);
                    Assert.Equal(CellValues.Number, cells["AY12"].DataType.Value);
                    Assert.Equal("24", cells["AY12"].CellValue.Text);
                    // Row 5 is written after rows 12 and 13, and still stands before them.
                    Assert.Equal(new uint[] { 1, 3, 5, 12, 13 }, worksheetPart.Worksheet.Descendants<Row>().Select(r => r.RowIndex.Value));

                    // The date is a serial number that only the template's cell style 1 shows as a date.
                    Assert.Equal(1u, cells["A12"].StyleIndex.Value);
                    // ToOADate turns the date into the day serial Excel stores, formatted in
                    // invariant culture to match the stored text.
                    Assert.Equal(date.ToOADate().ToString(CultureInfo.InvariantCulture), cells["A12"].CellValue.Text);
                    CellFormat dateFormat = workbookPart.WorkbookStylesPart.Stylesheet.CellFormats
                        .Elements<CellFormat>().ElementAt(1);
                    // 14 is SpreadsheetML's built-in short date number format.
                    Assert.Equal(14u, dateFormat.NumberFormatId.Value);
                }
            }
            finally
            {
                File.Delete(fileName);
            }
        }
    }
}
