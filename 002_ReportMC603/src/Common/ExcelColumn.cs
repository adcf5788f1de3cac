/*
 * Holds a list of cell values with the worksheet cell where they start. The constructor parses the
 * start address once into a column part and a row number, so "AB12" becomes "AB" and 12.
 */
using System.Collections.Generic;
using System;

namespace ReportMC603.Common
{
    class ExcelColumn
    {
        private System.Collections.Generic.List<object> m_arrValues = null;
        private string m_xCoordinate = "A";
        private uint m_yCoordinate = 1;

        public ExcelColumn(List<object> arrValues, string startCoordinate)
        {
            // Прочитать координаты
            string xCoordinate = "A";
            uint yCoordinate = 1;

            int letterCount = 0;
            // Letters are counted anywhere in the string, not only at its start. A null address
            // throws here, because this loop is outside the try below.
            for (int i=0; i < startCoordinate.Length; i++)
            {
                if (Char.IsLetter(startCoordinate[i]))
                    letterCount++;
            }

            try
            {
                xCoordinate = startCoordinate.Substring(0, letterCount);
                yCoordinate = System.Convert.ToUInt32(startCoordinate.Substring(letterCount));
            }
            catch
            {
                // Reached when the text after the letters is not an unsigned number, for example
                // "B" with nothing after it or "B-1". The start then falls back to A1.
                xCoordinate = "A";
                yCoordinate = 1;
            }

            // Инициализация всех переменных
            m_arrValues = arrValues;
            m_xCoordinate = xCoordinate;
            m_yCoordinate = yCoordinate;
        }

        public System.Collections.Generic.List<object> arrValues
        {
            get { return m_arrValues; }
        }

        public string xCoordinate
        {
            get { return m_xCoordinate; }
        }

        public uint yCoordinate
        {
            get { return m_yCoordinate; }
        }

    }
}
