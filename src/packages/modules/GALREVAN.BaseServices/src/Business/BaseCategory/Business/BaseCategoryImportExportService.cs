/*
 * Moves base categories of one application in and out of files. Uploaded Excel sheets are checked
 * row by row against a fixed seven-column template, failing cells are painted red with messages in
 * an error column, and the clean rows can be added through the category service. CSV export and
 * import run as background jobs: the export pages through categories into a semicolon file, and
 * the import reads such a file back and remaps ids before updating. A Word export renders one page
 * of categories as a table. ValidateExcel is the shared first step for DownloadValidateExcel,
 * ImportExcel and GetResultValidate, and each of them re-reads the upload and reruns every check.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using LinqKit;
using Microsoft.Extensions.Logging;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseCategory.ImportExportBusiness.Handler;
using GALREVAN.BaseService.Entities;
using GALREVAN.BaseService.ImportExportCommon;
using GALREVAN.BaseService.ImportExportCommon.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Constants.Constants;
using GALREVAN.Framework.Hangfire;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualBasic.FileIO;
using Syncfusion.Drawing;
using Syncfusion.DocIO.DLS;
using BorderStyle = NPOI.SS.UserModel.BorderStyle;
using HorizontalAlignment = Syncfusion.DocIO.DLS.HorizontalAlignment;

namespace GALREVAN.BaseCategory.ImportExportBusiness;

/// <summary>
/// Holds no state besides its two injected dependencies, so each call works from its arguments, the
/// files it is pointed at and what the category service returns.
/// </summary>
public class BaseCategoryImportExportService : IBaseCategoryImportExportService
{
    /// <summary>
    /// Every lookup, code check, paged read, insert and update of categories in this class goes
    /// through this service.
    /// </summary>
    private readonly IBaseCategoryService _categoryService;
    /// <summary>
    /// Used only by the CSV export, to log page progress.
    /// </summary>
    private readonly ILogger<BaseCategoryImportExportService> _logger;
    public BaseCategoryImportExportService(IBaseCategoryService categoryService, ILogger<BaseCategoryImportExportService> logger)
    {
        _categoryService = categoryService;
        _logger = logger;
    }

    /// <summary>
    /// Copies the upload to a uniquely named file under webRoot/Import and opens its first sheet
    /// with NPOI. Returns null if the header row does not match the template for type, and a fresh
    /// model with default values for an empty upload. Otherwise it returns the still-open workbook
    /// with failing cells filled red and each faulty row's messages in its last column, plus the
    /// entities built from error-free rows and the count of non-blank data rows.
    /// </summary>
    public virtual async Task<ValidateImportModel> ValidateExcel(Guid applicationId,
        IFormFile file,
        string webRoot,
        string type)
    {
        // Counts every non-blank data row, valid or not, so it can exceed the number of entities
        // in the valid list.
        int totalRecord = 0;
        bool isCorrectFormat = true;
        // Each template has seven columns, and the customer-group and product-group templates are
        // identical. The last column, THONG_BAO_LOI, receives row errors, so only the first six
        // are compared by name.
        var listHeaderTemplateColumnsCustomerGroup = new List<string>() { "MA_NHOM", "TEN_NHOM", "MA_NHOM_CHA", "TEN_HIEN_THI", "MO_TA", "NGAY_TAO", "THONG_BAO_LOI" };
        var listHeaderTemplateColumnsProductGroup = new List<string>() { "MA_NHOM", "TEN_NHOM", "MA_NHOM_CHA", "TEN_HIEN_THI", "MO_TA", "NGAY_TAO", "THONG_BAO_LOI" };
        var listHeaderTemplateColumnsProductType = new List<string>() { "MA_LOAI", "TEN_LOAI", "MA_NHOM_CHA", "TEN_HIEN_THI", "MO_TA", "NGAY_TAO", "THONG_BAO_LOI" };
        // Codes seen so far in this upload. A code already in the list marks the later row as a
        // duplicate even when the service reports it available; for example, codes A, B, A in rows
        // 2 to 4 flag only row 4 for duplication.
        var listTempCode = new List<string>();

        var folderName = "Import";
        var folderPath = Path.Combine(webRoot, folderName);
        await _categoryService.ListAllAsync(applicationId, type);
        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }

        if (file.Length > 0)
        {
            string extension = Path.GetExtension(file.FileName).ToLower();
            string fileName = Path.GetFileName(file.FileName);
            // The GUID prefix keeps two uploads with the same file name from writing to the same
            // path in the shared Import folder.
            string fullPath = Path.Combine(folderPath, $"{Guid.NewGuid()}_{fileName}");
            using (FileStream stream = new FileStream(fullPath, FileMode.Create))
            {
                file.CopyTo(stream);
                // CopyTo leaves the stream at its end, so it is rewound before NPOI reads the
                // workbook from that same stream.
                stream.Position = 0;

                XSSFWorkbook workbook = new XSSFWorkbook(stream);
                // With this policy, GetCell returns a blank cell instead of null for a missing
                // cell, so the row checks below can read it and set its style without a null
                // check.
                workbook.MissingCellPolicy = MissingCellPolicy.CREATE_NULL_AS_BLANK;
                ISheet sheet = workbook.GetSheetAt(0);

                // Both styles are created once per workbook and shared by all flagged cells:
                // styleError fills an offending input cell solid red, and styleCellError gives the
                // message cell thin borders and bold red wrapped text.
                var font = workbook.CreateFont();
                font.Color = IndexedColors.Red.Index;
                font.IsBold = true;
                ICellStyle styleError = workbook.CreateCellStyle();
                styleError.WrapText = true;
                styleError.FillForegroundColor = IndexedColors.Red.Index;
                styleError.FillPattern = FillPattern.SolidForeground;

                ICellStyle styleCellError = workbook.CreateCellStyle();
                styleCellError.WrapText = true;
                styleCellError.BorderBottom = BorderStyle.Thin;
                styleCellError.BorderLeft = BorderStyle.Thin;
                styleCellError.BorderRight = BorderStyle.Thin;
                styleCellError.BorderTop = BorderStyle.Thin;
                styleCellError.SetFont(font);

                // LastCellNum is one more than the last cell index, so a correct header row gives
                // 7 and puts the error column at index 6.
                var headerRow = sheet.GetRow(0);
                var cellCount = headerRow.LastCellNum;
                var listValidRecord = new List<BaseCategoryEntity>();
                // A type matching none of these branches leaves isCorrectFormat true, and since
                // neither row loop below runs, the result is a valid template with no rows and a
                // total of 0.
                if (type == "CUSTOMER_GROUP")
                {
                    // A header with more or fewer than seven cells is rejected before any name is
                    // compared.
                    if (cellCount != listHeaderTemplateColumnsCustomerGroup.Count)
                        isCorrectFormat = false;
                    else
                    {
                        // With cellCount 7 the loop checks indexes 0 to 5; the first blank or
                        // differently spelled header stops the check and rejects the whole file.
                        for (int j = headerRow.FirstCellNum; j < cellCount - 1; j++)
                        {
                            string valueHeader = Helper.ConvertCellValueToString(headerRow.GetCell(j));
                            if (string.IsNullOrEmpty(valueHeader))
                            {
                                isCorrectFormat = false;
                                break;
                            }

                            if (!string.IsNullOrEmpty(valueHeader) && listHeaderTemplateColumnsCustomerGroup[j] != headerRow.Cells[j].StringCellValue)
                            {
                                isCorrectFormat = false;
                                break;
                            }
                        }
                    }

                }
                else if (type == "PRODUCT_GROUP")
                {
                    // Same check as the customer-group branch, against the identical product-group
                    // template.
                    if (cellCount != listHeaderTemplateColumnsProductGroup.Count)
                        isCorrectFormat = false;
                    else
                    {
                        for (int j = headerRow.FirstCellNum; j < cellCount - 1; j++)
                        {
                            string valueHeader = Helper.ConvertCellValueToString(headerRow.GetCell(j));
                            if (string.IsNullOrEmpty(valueHeader))
                            {
                                isCorrectFormat = false;
                                break;
                            }

                            if (!string.IsNullOrEmpty(valueHeader) && listHeaderTemplateColumnsProductGroup[j] != headerRow.Cells[j].StringCellValue)
                            {
                                isCorrectFormat = false;
                                break;
                            }
                        }
                    }

                }
                else if (type == "PRODUCT_TYPE")
                {
                    // Same check again, with MA_LOAI and TEN_LOAI expected in the first two
                    // positions.
                    if (cellCount != listHeaderTemplateColumnsProductType.Count)
                        isCorrectFormat = false;
                    else
                    {
                        for (int j = headerRow.FirstCellNum; j < cellCount - 1; j++)
                        {
                            string valueHeader = Helper.ConvertCellValueToString(headerRow.GetCell(j));
                            if (string.IsNullOrEmpty(valueHeader))
                            {
                                isCorrectFormat = false;
                                break;
                            }

                            if (!string.IsNullOrEmpty(valueHeader) && listHeaderTemplateColumnsProductType[j] != headerRow.Cells[j].StringCellValue)
                            {
                                isCorrectFormat = false;
                                break;
                            }
                        }
                    }

                }

                if (isCorrectFormat)
                {
                    // Both group types share one row loop. The if statement's body is the for
                    // statement itself, which is why the else-if below attaches to this if.
                    if (type is "CUSTOMER_GROUP" or "PRODUCT_GROUP")

                        for (var i = sheet.FirstRowNum + 1; i <= sheet.LastRowNum; i++)
                        {
                            // GetRow returns null for rows that were never written. Such rows, and
                            // rows whose stored cells are all blank, are skipped and not counted.
                            var row = sheet.GetRow(i);
                            if (row != null)
                            {
                                if (!row.Cells.All(d => d.CellType == CellType.Blank))
                                {
                                    // Every imported row starts as not deleted, with the upload's
                                    // type and Status 64, the value the Word export prints with
                                    // the 'Đang hoạt động' label.
                                    var newRecord = new BaseCategoryEntity
                                    {
                                        IsDeleted = false,
                                        Type = type,
                                        Status = 64,
                                    };
                                    totalRecord++;
                                    // The error cell is created on every counted row and replaces
                                    // any cell already at that index, so a re-uploaded error file
                                    // starts with an empty message column.
                                    var cellError = row.CreateCell(cellCount - 1);
                                    cellError.CellStyle = styleCellError;
                                    var errorMess = string.Empty;
                                    // Columns are matched by header text. Each failed check
                                    // appends its message, the cell address and '; ' to errorMess,
                                    // so a row with two faults collects two messages in one
                                    // string.
                                    for (var j = 0; j < cellCount - 1; j++)
                                    {
                                        var cell = row.GetCell(j);
                                        var value = Helper.ConvertCellValueToString(cell);

                                        if (headerRow.Cells[j].StringCellValue == "MA_NHOM")
                                        {
                                            if (string.IsNullOrEmpty(value))
                                            {
                                                cell.CellStyle = styleError;
                                                errorMess = errorMess + "Mã nhóm không được bỏ trống " + cell.Address +
                                                            "; ";
                                            }
                                            else
                                            {
                                                // The code is recorded before it is checked, so even
                                                // a rejected code counts as taken for later rows.
                                                // The row fails if the service reports the code
                                                // unavailable or the code already appeared earlier
                                                // in this upload.
                                                bool isExistInTemp = listTempCode.Exists(x => x == value);
                                                listTempCode.Add(value);

                                                if (!await _categoryService.IsCodeAvailable(applicationId, type, null,
                                                        value) | isExistInTemp)
                                                {
                                                    cell.CellStyle = styleError;
                                                    errorMess = errorMess + "Mã nhóm đã tồn tại " + cell.Address + "; ";
                                                }

                                                // Alias is set even for a rejected code, but a row
                                                // with any error never reaches listValidRecord.
                                                newRecord.Alias = value;
                                            }
                                        }

                                        if (headerRow.Cells[j].StringCellValue == "TEN_NHOM")
                                        {
                                            if (string.IsNullOrEmpty(value))
                                            {
                                                cell.CellStyle = styleError;
                                                errorMess = errorMess + "Tên nhóm không được để trống " + cell.Address +
                                                            "; ";
                                            }
                                            else
                                            {
                                                newRecord.Name = value;
                                            }
                                        }

                                        if (headerRow.Cells[j].StringCellValue == "MA_NHOM_CHA")
                                        {
                                            if (!string.IsNullOrEmpty(value))
                                            {
                                                // The parent must already be stored for this
                                                // application and type. Nothing from the upload is
                                                // saved during validation, so a parent defined in an
                                                // earlier row of the same file is reported as
                                                // missing.
                                                var cateParent = await _categoryService.FindByAliasAsync(applicationId, type, value);
                                                if (cateParent == null)
                                                {
                                                    cell.CellStyle = styleError;
                                                    errorMess =
                                                        errorMess + "Mã nhóm cha chưa tồn tại " + cell.Address + "; ";
                                                }
                                                else
                                                {
                                                    newRecord.ParentId = cateParent.Id;
                                                }
                                            }
                                        }

                                        if (headerRow.Cells[j].StringCellValue == "TEN_HIEN_THI")
                                        {
                                            if (string.IsNullOrEmpty(value))
                                            {
                                                cell.CellStyle = styleError;
                                                errorMess = errorMess + "Tên hiển thị không được bỏ trống " +
                                                            cell.Address + "; ";
                                            }
                                            else
                                            {
                                                newRecord.DisplayName = value;
                                            }
                                        }


                                        // Description is optional and copied as is, including an
                                        // empty value.
                                        if (headerRow.Cells[j].StringCellValue == "MO_TA")
                                        {
                                            newRecord.Description = value;
                                        }

                                        if (headerRow.Cells[j].StringCellValue == "NGAY_TAO")
                                        {
                                            // An empty date falls back to the current local time.
                                            // A value that Helper.TryParseDateTime cannot turn
                                            // into a date, or that makes it throw, flags the cell.
                                            try
                                            {
                                                if (!string.IsNullOrEmpty(value))
                                                {
                                                    var day = Helper.TryParseDateTime(value);
                                                    if (day != null)
                                                    {
                                                        newRecord.CreatedOnDate = day;
                                                    }
                                                    else
                                                    {
                                                        cell.CellStyle = styleError;
                                                        errorMess = errorMess + "Sai định dạng ngày tháng " +
                                                                    cell.Address + "; ";
                                                    }
                                                }
                                                else
                                                {
                                                    newRecord.CreatedOnDate = DateTime.Now;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                cell.CellStyle = styleError;
                                                errorMess = errorMess + "Sai định dạng ngày tháng " + cell.Address +
                                                            "; ";
                                            }
                                        }
                                    }

                                    // A row with any message gets the joined text in its error
                                    // column and is left out of the valid list; a clean row keeps
                                    // an empty error cell.
                                    if (!string.IsNullOrEmpty(errorMess))
                                    {
                                        cellError.CellStyle = styleCellError;
                                        cellError.SetCellValue(errorMess);
                                    }
                                    else
                                    {
                                        listValidRecord.Add(newRecord);
                                    }
                                }
                            }
                        }
                    else if (type == "PRODUCT_TYPE")
                        for (var i = sheet.FirstRowNum + 1; i <= sheet.LastRowNum; i++)
                        {
                            // Product types go through the same row handling as groups, keyed on
                            // MA_LOAI and TEN_LOAI instead of the group columns.
                            var row = sheet.GetRow(i);
                            if (row != null)
                            {
                                if (!row.Cells.All(d => d.CellType == CellType.Blank))
                                {
                                    var newRecord = new BaseCategoryEntity
                                    {
                                        IsDeleted = false,
                                        Type = type,
                                        Status = 64,
                                    };
                                    totalRecord++;
                                    var cellError = row.CreateCell(cellCount - 1);
                                    cellError.CellStyle = styleCellError;
                                    var errorMess = string.Empty;
                                    for (var j = 0; j < cellCount - 1; j++)
                                    {
                                        var cell = row.GetCell(j);
                                        var value = Helper.ConvertCellValueToString(cell);

                                        if (headerRow.Cells[j].StringCellValue == "MA_LOAI")
                                        {
                                            if (string.IsNullOrEmpty(value))
                                            {
                                                cell.CellStyle = styleError;
                                                errorMess = errorMess + "Mã loại không được bỏ trống " + cell.Address +
                                                            "; ";
                                            }
                                            else
                                            {
                                                // The shared listTempCode means a code used earlier
                                                // in this upload is flagged here too.
                                                bool isExistInTemp = listTempCode.Exists(x => x == value);
                                                listTempCode.Add(value);

                                                if (!await _categoryService.IsCodeAvailable(applicationId, type,
                                                        null,
                                                        value) | isExistInTemp)
                                                {
                                                    cell.CellStyle = styleError;
                                                    errorMess = errorMess + "Mã loại đã tồn tại " + cell.Address + "; ";
                                                }
                                                else
                                                {
                                                    // Unlike the group branch, Alias is set only when
                                                    // the code passes both the in-file check and the
                                                    // service check.
                                                    newRecord.Alias = value;
                                                }
                                            }
                                        }

                                        if (headerRow.Cells[j].StringCellValue == "TEN_LOAI")
                                        {
                                            if (string.IsNullOrEmpty(value))
                                            {
                                                cell.CellStyle = styleError;
                                                errorMess = errorMess + "Tên loại không được bỏ trống " + cell.Address +
                                                            "; ";
                                            }

                                            // Name is assigned even when empty; the error added
                                            // above keeps such a row out of the valid list.
                                            newRecord.Name = value;
                                        }

                                        if (headerRow.Cells[j].StringCellValue == "MA_NHOM_CHA")
                                        {
                                            if (!string.IsNullOrEmpty(value))
                                            {
                                                // The parent is looked up by alias within the
                                                // product-type categories, in the same way as for
                                                // groups.
                                                var cateParent = await _categoryService.FindByAliasAsync(applicationId, type, value);
                                                if (cateParent == null)
                                                {
                                                    cell.CellStyle = styleError;
                                                    errorMess =
                                                        errorMess + "Mã nhóm cha chưa tồn tại " + cell.Address + "; ";
                                                }
                                                else
                                                {
                                                    newRecord.ParentId = cateParent.Id;
                                                }
                                            }
                                        }

                                        if (headerRow.Cells[j].StringCellValue == "TEN_HIEN_THI")
                                        {
                                            if (string.IsNullOrEmpty(value))
                                            {
                                                cell.CellStyle = styleError;
                                                errorMess = errorMess + "Tên hiển thị không được bỏ trống " +
                                                            cell.Address + "; ";
                                            }
                                            else
                                            {
                                                newRecord.DisplayName = value;
                                            }
                                        }

                                        if (headerRow.Cells[j].StringCellValue == "MO_TA")
                                        {
                                            newRecord.Description = value;
                                        }

                                        if (headerRow.Cells[j].StringCellValue == "NGAY_TAO")
                                        {
                                            try
                                            {
                                                if (!string.IsNullOrEmpty(value))
                                                {
                                                    var day = Helper.TryParseDateTime(value);
                                                    if (day != null)
                                                    {
                                                        newRecord.CreatedOnDate = day;
                                                    }
                                                    else
                                                    {
                                                        cell.CellStyle = styleError;
                                                        errorMess = errorMess + "Sai định dạng ngày tháng " +
                                                                    cell.Address + "; ";
                                                    }
                                                }
                                                else
                                                {
                                                    newRecord.CreatedOnDate = DateTime.Now;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                cell.CellStyle = styleError;
                                                errorMess = errorMess + "Sai định dạng ngày tháng " + cell.Address +
                                                            "; ";
                                            }
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(errorMess))
                                    {
                                        cellError.CellStyle = styleCellError;
                                        cellError.SetCellValue(errorMess);
                                    }
                                    else
                                    {
                                        listValidRecord.Add(newRecord);
                                    }
                                }
                            }
                        }

                    File.Delete(fullPath);
                    // The workbook stays open. DownloadValidateExcel writes and closes it, while
                    // the other callers use only the list and counts.
                    return new ValidateImportModel()
                    {
                        Workbook = workbook,
                        ListBaseCategoryValid = listValidRecord,
                        TotalRecords = totalRecord,
                        ValidTemplate = true
                    };
                }
                else
                {
                    // Each caller checks for this null and treats it as a rejected template.
                    return null;
                }
            }
        }
        else
        {
            // An empty upload is neither saved nor parsed.
            return await Task.Run(() => new ValidateImportModel());
        }
    }

    /// <summary>
    /// Returns the validated workbook, with red cells and messages added, as .xlsx bytes in a new
    /// MemoryStream, or null when the header check fails. The workbook is closed after writing.
    /// </summary>
    public virtual async Task<MemoryStream> DownloadValidateExcel(Guid applicationId,
            IFormFile file,
            string webRoot,
            string type)
    {
        var resultValidate = await ValidateExcel(applicationId, file, webRoot, type);

        if (resultValidate != null)
        {
            var memoryStream = new MemoryStream();
            resultValidate.Workbook.Write(memoryStream, false);
            resultValidate.Workbook.Close();
            return memoryStream;
        }

        return null;
    }

    /// <summary>
    /// Import cate
    /// </summary>
    public virtual async Task<BaseCategoryResponseImportModel> ImportExcel(
        Guid applicationId,
        Guid actorId,
        IFormFile file,
        string webRoot,
        string type)
    {
        // Rows are imported independently. Clean rows are added in one AddAsync call and faulty
        // ones are left out, so a sheet with 10 counted rows, 3 of them faulty, adds 7 and reports
        // TotalRecords 10.
        var resultValidate = await ValidateExcel(applicationId, file, webRoot, type);
        if (resultValidate != null && resultValidate.ListBaseCategoryValid.Any())
        {
            await _categoryService.AddAsync(applicationId, type, resultValidate.ListBaseCategoryValid, actorId);
            return new BaseCategoryResponseImportModel
            {
                BaseCategories = resultValidate.ListBaseCategoryValid,
                TotalRecords = resultValidate.TotalRecords,
                ValidTemplate = resultValidate.ValidTemplate,
            };
        }

        // A rejected template and a sheet with no clean rows both end here with an empty list and
        // a zero total; ValidTemplate keeps its default value.
        return await Task.Run(() => new BaseCategoryResponseImportModel
        {
            BaseCategories = new List<BaseCategoryEntity>(),
            TotalRecords = 0
        });
    }

    /// <summary>
    /// Runs the same validation as ImportExcel without saving anything. Unlike the import, a
    /// rejected template is reported explicitly with ValidTemplate false.
    /// </summary>
    public virtual async Task<BaseCategoryResponseImportModel> GetResultValidate(Guid applicationId, IFormFile file, string webRoot, string type)
    {
        var resultValidate = await ValidateExcel(applicationId, file, webRoot, type);
        if (resultValidate != null)
        {
            return new BaseCategoryResponseImportModel
            {
                BaseCategories = resultValidate.ListBaseCategoryValid,
                TotalRecords = resultValidate.TotalRecords,
                ValidTemplate = resultValidate.ValidTemplate,
            };
        }
        return await Task.Run(() => new BaseCategoryResponseImportModel
        {
            BaseCategories = new List<BaseCategoryEntity>(),
            TotalRecords = 0,
            ValidTemplate = false
        });
    }

    /// <summary>
    /// Hangfire job export categories
    /// </summary>
    [DisableMultipleQueuedItemsFilter]
    public async Task ExportCsvCategories(Guid applicationId, string type, string rootPath, string filename)
    {
        // Data is written to a temp_ file and moved to the final name only after the last page, so
        // the target file never holds a partial export. Both files are removed first because
        // AppendToCsvFile appends and decides on the header by whether the file exists.
        var tempFilename = "temp_" + filename;
        var tempPath = Path.Combine(rootPath, tempFilename);
        var filePath = Path.Combine(rootPath, filename);

        if (!Directory.Exists(rootPath))
        {
            Directory.CreateDirectory(rootPath);
        }

        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }

        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        var currentPage = 1;
        // Pages of 100 are read and appended one at a time, so only one page is held in memory.
        // The type filter goes on the query model, while GetAllAsync receives an empty type
        // argument.
        var queryModel = new BaseCategoryQueryModel()
        {
            PageSize = 100,
            CurrentPage = currentPage
        };
        if (!string.IsNullOrEmpty(type))
        {
            queryModel.Type = type;
        }

        var pageResult = await _categoryService.GetAllAsync(applicationId, string.Empty, queryModel);
        var totalPages = pageResult.TotalPages;
        _logger.LogInformation($"-- Found {totalPages} pages.");

        // The first page is written before the loop because its result also supplies TotalPages.
        // With TotalPages 3 the loop fetches pages 2 and 3; with 0 or 1 it does not run.
        AppendToCsvFile(tempPath, pageResult.Content);

        currentPage = 2;
        while (currentPage <= totalPages)
        {
            queryModel.CurrentPage = currentPage;
            _logger.LogInformation($"-- Getting {nameof(BaseCategoryEntity)} page {currentPage}");
            pageResult = await _categoryService.GetAllAsync(applicationId, string.Empty, queryModel);
            AppendToCsvFile(tempPath, pageResult.Content);
            currentPage += 1;
        }

        // File.Move throws if the destination exists, which is why filePath is deleted at the
        // start.
        File.Move(tempPath, filePath);
    }

    /// <summary>
    /// Hangfire job import categories
    /// </summary>
    [DisableMultipleQueuedItemsFilter]
    public async Task ImportCsvCategories(Guid applicationId, string filePath)
    {
        // Ids and parent ids from the file are remapped for this application before any write.
        // Each entity is then saved through UpdateAsync under its possibly new Id, with the
        // internal system user as actor.
        var baseCategoryEntities = ReadCsvFile(filePath);
        await RecreateBaseCategoryEntitiesIdAndParentIdAsync(applicationId, baseCategoryEntities);
        foreach (var baseCategoryEntity in baseCategoryEntities)
        {
            var actorId = UserConstants.InternalSystemUserId;
            await _categoryService.UpdateAsync(applicationId, baseCategoryEntity.Type, baseCategoryEntity.Id,
                baseCategoryEntity, actorId);
        }
    }

    /// <summary>
    /// Reads a semicolon-delimited file whose first line is a header and builds one entity per
    /// remaining line from fixed column positions 0 to 23, skipping index 13. Empty optional fields
    /// become null, 0 or false. A malformed Guid, number or boolean throws and stops the whole
    /// read, as does a line with fewer than 24 fields.
    /// </summary>
    public List<BaseCategoryEntity> ReadCsvFile(string filePath)
    {
        var results = new List<BaseCategoryEntity>();
        using (TextFieldParser parser = new TextFieldParser(filePath))
        {
            parser.TextFieldType = FieldType.Delimited;
            parser.SetDelimiters(";");
            if (!parser.EndOfData)
            {
                // The header line is consumed as raw text so it is never parsed as data.
                parser.ReadLine();
            }

            while (!parser.EndOfData)
            {
                var fields = parser.ReadFields();
                var item = new BaseCategoryEntity()
                {
                    Id = Guid.Parse(fields[0]),
                    ParentId = string.IsNullOrEmpty(fields[1]) ? null : Guid.Parse(fields[1]),
                    Name = fields[2],
                    DisplayName = fields[3],
                    Type = fields[4],
                    Code = fields[5],
                    Alias = fields[6],
                    CompletePath = fields[7],
                    CompleteCode = fields[8],
                    CompleteName = fields[9],
                    Detail = fields[10],
                    Description = fields[11],
                    Order = string.IsNullOrEmpty(fields[12]) ? null : int.Parse(fields[12]),
                    Status = string.IsNullOrEmpty(fields[14]) ? (byte)0 : byte.Parse(fields[14]),
                    IsDeleted = !string.IsNullOrEmpty(fields[15]) && bool.Parse(fields[15]),
                    ImageUrl = fields[16],
                    c_left = string.IsNullOrEmpty(fields[17]) ? null : int.Parse(fields[17]),
                    c_right = string.IsNullOrEmpty(fields[18]) ? null : int.Parse(fields[18]),
                    c_level = string.IsNullOrEmpty(fields[19]) ? null : int.Parse(fields[19]),
                    MetadataContent = fields[20],
                    MetaContentType = fields[21],
                    LabelsJson = fields[22],
                    IsActive = !string.IsNullOrEmpty(fields[23]) && bool.Parse(fields[23]),
                };
                results.Add(item);
            }
        }

        return results;
    }

    /// <summary>
    /// Writes entities with CsvHelper, using ';' and invariant culture. The header row is written
    /// only when the file does not exist yet, so repeated calls for the pages of one export give a
    /// single header followed by all rows.
    /// </summary>
    private void AppendToCsvFile(string filePath, IEnumerable<BaseCategoryEntity> entities)
    {
        var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = !File.Exists(filePath),
            ShouldQuote = args => ConfigurationFunctions.ShouldQuote(args),
            Delimiter = ";",
        };

        // The writer opens in append mode and is disposed at the end of each call, which flushes
        // that page before the next page is fetched.
        using var streamWriter = new StreamWriter(filePath, append: true);
        using var csvWriter = new CsvWriter(streamWriter, csvConfig, leaveOpen: false);
        csvWriter.WriteRecords(entities);
    }

    /// <summary>
    /// Rewrites ids read from a file in place and returns the same list. An entity whose type and
    /// alias already exist takes the stored Id. Otherwise its Id comes from GuidUtils over the type
    /// name, application id and Code, or is random when Code is empty. Parent links are then
    /// redirected from old ids to new ones.
    /// </summary>
    private async Task<List<BaseCategoryEntity>> RecreateBaseCategoryEntitiesIdAndParentIdAsync(Guid applicationId,
        List<BaseCategoryEntity> baseCategoryEntities)
    {
        // Maps each distinct parent id in the file to itself. Entries whose parent is also in the
        // file are overwritten with the new id below, while parents not in the file keep their
        // original id.
        var parentIdsDict = baseCategoryEntities
            .Where(x => x.ParentId.HasValue)
            .Select(x => x.ParentId)
            .Distinct()
            .ToDictionary(t => t, t => t);
        foreach (var baseCategoryEntity in baseCategoryEntities)
        {
            var existed = await _categoryService.FindByAliasAsync(applicationId, baseCategoryEntity.Type, baseCategoryEntity.Alias);
            if (existed != null)
            {
                if (parentIdsDict.ContainsKey(baseCategoryEntity.Id))
                {
                    parentIdsDict[baseCategoryEntity.Id] = existed.Id;
                }

                baseCategoryEntity.Id = existed.Id;
                continue;
            }

            var oldId = baseCategoryEntity.Id;
            if (!string.IsNullOrEmpty(baseCategoryEntity.Code))
            {
                // For code X the input string is 'BaseCategoryEntity-', then the application id,
                // then '-X'.
                baseCategoryEntity.Id = GuidUtils.GenerateGuidFromString($"{nameof(BaseCategoryEntity)}-{applicationId}-{baseCategoryEntity.Code}");
            }
            else
            {
                baseCategoryEntity.Id = Guid.NewGuid();
            }

            if (parentIdsDict.ContainsKey(oldId))
            {
                parentIdsDict[oldId] = baseCategoryEntity.Id;
            }
        }

        // Parent links are rewritten only after every Id is settled, so a child listed before its
        // parent still gets the parent's new Id. Example: old parent Id P gets new Id N, so the
        // dictionary holds P to N and every entity with ParentId P is set to N.
        foreach (var item in parentIdsDict)
        {
            var categories = baseCategoryEntities.Where(x => x.ParentId == item.Key);
            if (categories != null && categories.Any())
            {
                categories.ForEach(x => x.ParentId = item.Value);
            }
        }

        return baseCategoryEntities;
    }

    /// <summary>
    /// Exports only the page of categories selected by queryModel to a Word document built on a
    /// per-call copy of TemplateWord.docx in rootPath. Failures inside the try, including a missing
    /// template, are rethrown as ArgumentException with the original exception inside. The copy is
    /// disposed and deleted in finally either way.
    /// </summary>
    public async Task<MemoryStream> ExportWordCategories(Guid applicationId, string type, BaseCategoryQueryModel queryModel, string rootPath)
    {
        var templateFile = Path.Combine(rootPath, "TemplateWord.docx");
        // A unique copy leaves the template file unchanged and gives concurrent exports separate
        // files.
        var virtualFile = Path.Combine(rootPath, $"Virtual_{Guid.NewGuid()}_TemplateWord.docx");
        var pageResult = await _categoryService.GetAllAsync(applicationId, type, queryModel);
        WordFileHandler handler = null;
        try
        {
            File.Copy(templateFile, virtualFile, overwrite: true);
            handler = new WordFileHandler(virtualFile, FileMode.Open);
            MapDataToSheetWord(handler, pageResult);
            return await Task.FromResult(handler.SaveMemoryStream());
        }
        catch (Exception ex)
        {
            throw new ArgumentException(ex.Message, ex);
        }
        finally
        {
            handler?.Dispose();
            File.Delete(virtualFile);
        }
    }

    /// <summary>
    /// Replaces the template's first section with a landscape section with 36-point (half-inch)
    /// margins and fills a four-column table: one header row plus one row per item. Example: 3
    /// items give a 4-row table, and the item at index 0 goes to row 1 with STT '1'.
    /// </summary>
    private void MapDataToSheetWord(WordFileHandler handler, Pagination<BaseCategoryEntity> model)
    {
        var items = model.Content.ToList();
        handler.DefaultConfigureWord();
        var document = handler.GetDocument();
        document.Sections.RemoveAt(0);
        WSection section = document.AddSection() as WSection;
        section.PageSetup.Orientation = PageOrientation.Landscape;
        section.PageSetup.Margins.Top = 36f;
        section.PageSetup.Margins.Bottom = 36f;
        section.PageSetup.Margins.Left = 36f;
        section.PageSetup.Margins.Right = 36f;

        var table = section.AddTable();
        var totalRows = items.Count + 1;
        // ResetCells creates all rows and columns up front, so cells are then addressed by index
        // rather than appended.
        table.ResetCells(totalRows, 4);
        var columnWidths = new float[] { 50f, 100f, 200f, 100f };
        for (int i = 0; i < columnWidths.Length; i++)
        {
            // Widths are set on the header row only; AddDataCell copies each column's width to the
            // data cells below.
            table[0, i].Width = columnWidths[i];
        }

        var headers = new string[] { "STT", "Mã", "Tên", "Trạng thái" };
        for (int j = 0; j < headers.Length; j++)
        {
            var paragraph = table[0, j].AddParagraph();
            var textRange = paragraph.AppendText(headers[j]);
            textRange.CharacterFormat.FontName = "TimesNewRoman";
            textRange.CharacterFormat.FontSize = 12.0f;
            textRange.CharacterFormat.Bold = true;
            textRange.CharacterFormat.TextColor = Color.White;
            paragraph.ParagraphFormat.HorizontalAlignment = HorizontalAlignment.Center;
            table[0, j].CellFormat.BackColor = Color.FromArgb(67, 90, 219);
        }

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Only Status 64 prints the first label, and every other value, including 0, prints
            // the second. A null Code or Name prints as an empty cell.
            var status = item.Status == 64 ? "Đang hoạt động" : "Không hoạt động";
            var code = item.Code ?? "";
            var name = item.Name ?? "";

            AddDataCell(table, i + 1, 0, $"{i + 1}", HorizontalAlignment.Center);
            AddDataCell(table, i + 1, 1, code, HorizontalAlignment.Center);
            AddDataCell(table, i + 1, 2, name, HorizontalAlignment.Left);
            AddDataCell(table, i + 1, 3, status, HorizontalAlignment.Center);
        }
    }

    /// <summary>
    /// Adds one paragraph of 12-point text to the cell at row and col, then copies the header
    /// cell's width so the widths set on row 0 hold in every row. No caller here passes isBold, so
    /// it stays false.
    /// </summary>
    private void AddDataCell(IWTable table, int row, int col, string text, HorizontalAlignment alignment, bool isBold = false)
    {
        var paragraph = table[row, col].AddParagraph();
        var textRange = paragraph.AppendText(text);
        textRange.CharacterFormat.FontName = "TimesNewRoman";
        textRange.CharacterFormat.FontSize = 12f;
        textRange.CharacterFormat.Bold = isBold;
        paragraph.ParagraphFormat.HorizontalAlignment = alignment;
        table[row, col].Width = table[0, col].Width;
    }
}
