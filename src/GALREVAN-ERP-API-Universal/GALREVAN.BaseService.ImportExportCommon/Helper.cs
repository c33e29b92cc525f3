/*
 * Turns NPOI cells into text for the Excel import, and parses the date text it produces back into
 * dates.
 */
using System;
using System.Globalization;
using NPOI.SS.UserModel;

namespace GALREVAN.BaseService.ImportExportCommon
{
    /// <summary>
    /// Cell and date helpers for the Excel import templates
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Dates are written with a two-digit day and month and a four-digit year, in the invariant
        /// culture.
        /// </summary>
        private const string DateFormat = "dd/MM/yyyy";

        public static string ConvertCellValueToString(ICell cell)
        {
            if (cell == null)
            {
                return string.Empty;
            }

            // A formula cell is read by its cached result type, so the value saved in the file is
            // used and nothing is recalculated.
            var cellType = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            switch (cellType)
            {
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Numeric:
                    // Numbers use the invariant culture, so 12.5 stays "12.5" whatever the
                    // server's culture.
                    return DateUtil.IsCellDateFormatted(cell)
                        ? cell.DateCellValue?.ToString(DateFormat, CultureInfo.InvariantCulture)
                        : cell.NumericCellValue.ToString(CultureInfo.InvariantCulture);
                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();
                default:
                    // Blank, error and other cell types become empty strings, as a missing cell
                    // does.
                    return string.Empty;
            }
        }

        public static DateTime? TryParseDateTime(string value)
        {
            // Accepts a one- or two-digit day and month, so the padded text from
            // ConvertCellValueToString parses back. Null, a time part or another separator gives
            // null.
            return DateTime.TryParseExact(value, "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : null;
        }
    }
}
