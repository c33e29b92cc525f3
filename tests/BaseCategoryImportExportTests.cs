/*
 * Tests the category import and export service end to end, using services built by
 * RegisterBaseCategoryImportExportComponents and a new temporary web root and application id for
 * each test. Excel uploads are built in memory by Sheet and passed to the import or check calls.
 * Each result is checked twice: in the returned model and in what IBaseCategoryService has stored.
 * Other tests cover the Word table export, a CSV round trip into a second application, Hangfire's
 * handling of identical queued jobs, and WordFileHandler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseCategory.ImportExportBusiness;
using GALREVAN.BaseCategory.ImportExportBusiness.Handler;
using GALREVAN.BaseService.Entities;
using Hangfire;
using Hangfire.AspNetCore;
using Hangfire.InMemory;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NPOI.XSSF.UserModel;
using NPOI.XWPF.UserModel;
using Xunit;

namespace GALREVAN.API.Tests;

public class BaseCategoryImportExportTests
{
    /// <summary>
    /// Header rows that the import checks uploads against. The two differ only in their first two
    /// names, which is why a type header is refused for a customer group. The seventh column is
    /// where the checked workbook writes each row's errors.
    /// </summary>
    private static readonly string[] GroupHeader = { "MA_NHOM", "TEN_NHOM", "MA_NHOM_CHA", "TEN_HIEN_THI", "MO_TA", "NGAY_TAO", "THONG_BAO_LOI" };
    private static readonly string[] TypeHeader = { "MA_LOAI", "TEN_LOAI", "MA_NHOM_CHA", "TEN_HIEN_THI", "MO_TA", "NGAY_TAO", "THONG_BAO_LOI" };

    private readonly ServiceProvider _services;
    private readonly IBaseCategoryImportExportService _importExport;
    private readonly IBaseCategoryService _categories;
    /// <summary>
    /// xUnit builds a new instance for every test, so no test sees another test's folder or
    /// categories.
    /// </summary>
    private readonly string _webRoot = Directory.CreateTempSubdirectory().FullName;
    private readonly Guid _applicationId = Guid.NewGuid();

    public BaseCategoryImportExportTests()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["TokenProviderSettings:Issuer"] = "GALREVAN" })
            .Build();
        _services = new ServiceCollection().AddLogging().RegisterBaseCategoryImportExportComponents(configuration).BuildServiceProvider();
        // The import service comes from a created scope and the category service from the root
        // provider. The stored-row assertions only hold if both reach the same storage.
        _importExport = _services.CreateScope().ServiceProvider.GetRequiredService<IBaseCategoryImportExportService>();
        _categories = _services.GetRequiredService<IBaseCategoryService>();
    }

    /// <summary>
    /// Builds an in-memory xlsx upload with one sheet row per array. DateTime values become real
    /// date cells in dd/mm/yyyy format. Every other value is cast to string, so any other type
    /// throws InvalidCastException.
    /// </summary>
    private static IFormFile Sheet(params object[][] rows)
    {
        var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet();
        var dateStyle = workbook.CreateCellStyle();
        dateStyle.DataFormat = workbook.CreateDataFormat().GetFormat("dd/mm/yyyy");
        for (var i = 0; i < rows.Length; i++)
        {
            var row = sheet.CreateRow(i);
            for (var j = 0; j < rows[i].Length; j++)
            {
                var cell = row.CreateCell(j);
                if (rows[i][j] is DateTime date)
                {
                    cell.SetCellValue(date);
                    cell.CellStyle = dateStyle;
                }
                else
                {
                    cell.SetCellValue((string)rows[i][j]);
                }
            }
        }

        var stream = new MemoryStream();
        // The stream is left open because FormFile later reads it from offset 0 over its full
        // length.
        workbook.Write(stream, true);
        return new FormFile(stream, 0, stream.Length, "file", "categories.xlsx");
    }

    [Fact]
    public async Task ImportExcel_StoresOnlyGoodRows_WithChildUnderItsParent()
    {
        // Seeds VIP so that the next upload can name it as an existing parent code.
        await _importExport.ImportExcel(_applicationId, Guid.Empty, Sheet(GroupHeader,
            new object[] { "VIP", "Khách VIP", "", "Khách VIP", "", new DateTime(2024, 2, 1) }), _webRoot, "CUSTOMER_GROUP");

        // GOLD is valid. The repeated VIP has an empty name and a code that is already stored.
        // TotalRecords therefore counts 2 rows read, while only GOLD is returned and stored.
        var result = await _importExport.ImportExcel(_applicationId, Guid.Empty, Sheet(GroupHeader,
            new object[] { "GOLD", "Khách vàng", "VIP", "Khách vàng", "", "" },
            new object[] { "VIP", "", "", "Trùng", "", "" }), _webRoot, "CUSTOMER_GROUP");

        Assert.Equal(2, result.TotalRecords);
        Assert.True(result.ValidTemplate);
        Assert.Equal("GOLD", Assert.Single(result.BaseCategories).Code);
        var stored = await _categories.ListAllAsync(_applicationId, "CUSTOMER_GROUP");
        Assert.Equal(2, stored.Count);
        var parent = Assert.Single(stored, x => x.Code == "VIP");
        Assert.Equal(new DateTime(2024, 2, 1), parent.CreatedOnDate);
        Assert.Equal(parent.Id, Assert.Single(stored, x => x.Code == "GOLD").ParentId);
    }

    [Fact]
    public async Task ImportExcel_ReadsProductTypeSheet()
    {
        // The second LOAI1 repeats a code in the same sheet, so only the first row is kept.
        var result = await _importExport.ImportExcel(_applicationId, Guid.Empty, Sheet(TypeHeader,
            new object[] { "LOAI1", "Loại 1", "", "Loại 1", "", "" },
            new object[] { "LOAI1", "Loại trùng", "", "Loại trùng", "", "" }), _webRoot, "PRODUCT_TYPE");

        Assert.Equal("Loại 1", Assert.Single(result.BaseCategories).Name);
        Assert.Equal("LOAI1", Assert.Single(await _categories.ListAllAsync(_applicationId, "PRODUCT_TYPE")).Code);
    }

    [Fact]
    public async Task GetResultValidate_RefusesOtherHeader_AndEmptyUploadImportsNothing()
    {
        var other = await _importExport.GetResultValidate(_applicationId, Sheet(TypeHeader), _webRoot, "CUSTOMER_GROUP");
        Assert.False(other.ValidTemplate);

        // A zero-byte upload gives an empty result, not an exception.
        var empty = new FormFile(new MemoryStream(), 0, 0, "file", "empty.xlsx");
        var result = await _importExport.ImportExcel(_applicationId, Guid.Empty, empty, _webRoot, "CUSTOMER_GROUP");
        Assert.Empty(result.BaseCategories);
    }

    [Fact]
    public async Task DownloadValidateExcel_WritesErrorsOfBadRow()
    {
        // The row has three faults: an empty name, a parent code that does not exist, and
        // 31/02/2024, which is not a real date. The row sits at sheet row 2, so the messages name
        // cells B2, C2 and F2.
        var stream = await _importExport.DownloadValidateExcel(_applicationId, Sheet(GroupHeader,
            new object[] { "A1", "", "NONE", "Tên", "", "31/02/2024" }), _webRoot, "CUSTOMER_GROUP");

        // All of the row's messages land together in cell index 6.
        var errors = new XSSFWorkbook(new MemoryStream(stream.ToArray())).GetSheetAt(0).GetRow(1).GetCell(6).StringCellValue;
        Assert.Contains("Tên nhóm không được để trống B2", errors);
        Assert.Contains("Mã nhóm cha chưa tồn tại C2", errors);
        Assert.Contains("Sai định dạng ngày tháng F2", errors);
    }

    [Fact]
    public async Task ExportWordCategories_WritesTableOfCategories()
    {
        // The expected table lists these in the order they are added here, numbered from 1. Status
        // values 64 and 0 each get a different status text.
        await _categories.AddAsync(_applicationId, "CUSTOMER_GROUP", new List<BaseCategoryEntity>
        {
            new() { Alias = "VIP", Name = "Khách VIP", Type = "CUSTOMER_GROUP", Status = 64 },
            new() { Alias = "OLD", Name = "Khách cũ", Type = "CUSTOMER_GROUP", Status = 0 }
        }, Guid.Empty);

        // The build output folder is the root here; the last test reads TemplateWord.docx from
        // that same folder.
        var stream = await _importExport.ExportWordCategories(_applicationId, "CUSTOMER_GROUP",
            new BaseCategoryQueryModel { CurrentPage = 1, PageSize = 10 }, AppContext.BaseDirectory);

        var rows = new XWPFDocument(stream).Tables.Single().Rows.Select(r => r.GetTableCells().Select(c => c.GetText())).ToList();
        Assert.Equal(new[] { "STT", "Mã", "Tên", "Trạng thái" }, rows[0]);
        Assert.Equal(new[] { "1", "VIP", "Khách VIP", "Đang hoạt động" }, rows[1]);
        Assert.Equal(new[] { "2", "OLD", "Khách cũ", "Không hoạt động" }, rows[2]);
    }

    [Fact]
    public async Task CsvExportThenImport_RebuildsIdsAndParentsInOtherApplication()
    {
        // The name holds the separator and a line break, and it must come back intact.
        var parent = new BaseCategoryEntity { Alias = "P", Name = "Cha; gốc\nmới", Type = "PRODUCT_GROUP" };
        await _categories.AddAsync(_applicationId, "PRODUCT_GROUP", new List<BaseCategoryEntity> { parent }, Guid.Empty);
        await _categories.AddAsync(_applicationId, "PRODUCT_GROUP", Enumerable.Range(0, 100)
            .Select(i => new BaseCategoryEntity { Alias = "C" + i, Name = "Con " + i, Type = "PRODUCT_GROUP", ParentId = parent.Id })
            .ToList(), Guid.Empty);

        await _importExport.ExportCsvCategories(_applicationId, "PRODUCT_GROUP", _webRoot, "groups.csv");
        var lines = File.ReadAllLines(Path.Combine(_webRoot, "groups.csv"));
        // 103 lines: one header, 101 records, and one extra line because the parent's name breaks
        // across two physical lines.
        Assert.Equal(103, lines.Length);
        Assert.Single(lines, x => x.StartsWith("Id;"));

        var otherApplicationId = Guid.NewGuid();
        // A category with the same code already in the target application is reused. The import
        // gives 101 rows, not 102. The parent keeps the existing id but takes the exported name,
        // and every child points at the new parent.
        var existing = new BaseCategoryEntity { Alias = "P", Name = "Cha cũ", Type = "PRODUCT_GROUP" };
        await _categories.AddAsync(otherApplicationId, "PRODUCT_GROUP", new List<BaseCategoryEntity> { existing }, Guid.Empty);
        await _importExport.ImportCsvCategories(otherApplicationId, Path.Combine(_webRoot, "groups.csv"));
        var imported = await _categories.ListAllAsync(otherApplicationId, "PRODUCT_GROUP");
        Assert.Equal(101, imported.Count);
        var newParent = Assert.Single(imported, x => x.Code == "P");
        Assert.NotEqual(parent.Id, newParent.Id);
        Assert.Equal(existing.Id, newParent.Id);
        Assert.Equal(parent.Name, newParent.Name);
        Assert.All(imported.Where(x => x != newParent), x => Assert.Equal(newParent.Id, x.ParentId));
    }

    [Fact]
    public void DisableMultipleQueuedItemsFilter_RefusesIdenticalJobUntilItHasRun()
    {
        var storage = new InMemoryStorage();
        var client = new BackgroundJobClient(storage);
        // The same method with the same arguments is refused with a null id while it is still
        // waiting; a different file name counts as a different job.
        string Enqueue(string filename) => client.Enqueue<BaseCategoryImportExportService>(
            service => service.ExportCsvCategories(_applicationId, "PRODUCT_GROUP", _webRoot, filename));

        Assert.NotNull(Enqueue("a.csv"));
        Assert.Null(Enqueue("a.csv"));
        Assert.NotNull(Enqueue("b.csv"));

        // Jobs resolve the service through the test's container. The server is disposed once both
        // jobs succeed or 30 seconds pass, and then the same job can be queued again.
        var options = new BackgroundJobServerOptions { Activator = new AspNetCoreJobActivator(_services.GetRequiredService<IServiceScopeFactory>()) };
        using (new BackgroundJobServer(options, storage))
        {
            Assert.True(SpinWait.SpinUntil(() => storage.GetMonitoringApi().SucceededListCount() == 2, TimeSpan.FromSeconds(30)));
        }

        Assert.NotNull(Enqueue("a.csv"));
    }

    [Fact]
    public void WordFileHandler_SavesUploadUnderImport_AndRefusesEmptyUpload()
    {
        var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "TemplateWord.docx"));
        var upload = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "upload.docx");

        // A one-byte upload with the same file name, opened while the first handler is still open;
        // the first file must keep its own bytes.
        var sameName = new FormFile(new MemoryStream(new byte[] { 1 }), 0, 1, "file", "upload.docx");
        var path = WordFileHandler.GetPathByFile(upload);
        using (var handler = new WordFileHandler(path, upload))
        using (new WordFileHandler(WordFileHandler.GetPathByFile(sameName), sameName))
        {
            handler.DefaultConfigureWord();
            Assert.NotNull(handler.GetDocument());
        }

        // The copy lands in a folder named Import, holding the upload's exact bytes.
        Assert.Equal("Import", Path.GetFileName(Path.GetDirectoryName(path)));
        Assert.Equal(bytes, File.ReadAllBytes(path));

        // Reopening and saving the file is expected to put the unlicensed-copy notice in its first
        // paragraph.
        using (var handler = new WordFileHandler(path, FileMode.Open))
        {
            handler.DefaultConfigureWord();
            handler.SaveFileStream();
        }

        using (var saved = File.OpenRead(path))
        {
            Assert.StartsWith("Created with an unlicensed copy", new XWPFDocument(saved).Paragraphs[0].Text);
        }

        // GetPathByFile refuses an empty upload with FileLoadException instead of returning a
        // path.
        Assert.Throws<FileLoadException>(() => WordFileHandler.GetPathByFile(new FormFile(new MemoryStream(), 0, 0, "file", "empty.docx")));
    }
}
