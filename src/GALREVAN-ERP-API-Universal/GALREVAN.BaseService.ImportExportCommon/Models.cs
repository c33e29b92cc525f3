using System.Collections.Generic;
using NPOI.SS.UserModel;
using GALREVAN.BaseService.Entities;

namespace GALREVAN.BaseService.ImportExportCommon.Models
{
    /// <summary>
    /// Result of checking an uploaded Excel sheet: the workbook with its errors marked and the valid rows
    /// </summary>
    public class ValidateImportModel
    {
        public IWorkbook Workbook { get; set; }
        public List<BaseCategoryEntity> ListBaseCategoryValid { get; set; } = new List<BaseCategoryEntity>();
        public int TotalRecords { get; set; }
        public bool ValidTemplate { get; set; }
    }

    /// <summary>
    /// Answer of an Excel import or check
    /// </summary>
    public class BaseCategoryResponseImportModel
    {
        public List<BaseCategoryEntity> BaseCategories { get; set; }
        public int TotalRecords { get; set; }
        public bool ValidTemplate { get; set; }
    }
}
