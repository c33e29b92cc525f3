/*
 * Hosts the category import and export API. It registers the import/export services and Hangfire
 * with in-memory storage, then maps every endpoint under /api/{applicationId}/categories. Excel
 * import, validation, the validation workbook and the Word export run inside the request. CSV
 * export and import are enqueued as Hangfire jobs, and their endpoints answer only with the job
 * id, or 409 when enqueuing returns no id.
 */
using System;
using System.IO;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseCategory.ImportExportBusiness;
using GALREVAN.Framework.Constants.Constants;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.RegisterBaseCategoryImportExportComponents(builder.Configuration);
// Jobs live in process memory, so queued jobs are lost when the process stops.
builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
builder.Services.AddHangfireServer();

var app = builder.Build();
var webRoot = app.Environment.WebRootPath;
var csvFolder = Path.Combine(webRoot, "Csv");
// Antiforgery is turned off for the group, since minimal API endpoints that bind IFormFile
// otherwise demand an antiforgery token.
var categories = app.MapGroup("/api/{applicationId:guid}/categories").DisableAntiforgery();

// Every Excel import is recorded with the internal system user as its actor.
categories.MapPost("{type}/import", (Guid applicationId, string type, IFormFile file, IBaseCategoryImportExportService service) =>
    service.ImportExcel(applicationId, UserConstants.InternalSystemUserId, file, webRoot, type));

categories.MapPost("{type}/validate", (Guid applicationId, string type, IFormFile file, IBaseCategoryImportExportService service) =>
    service.GetResultValidate(applicationId, file, webRoot, type));

categories.MapPost("{type}/validate/download", async (Guid applicationId, string type, IFormFile file, IBaseCategoryImportExportService service) =>
{
    var stream = await service.DownloadValidateExcel(applicationId, file, webRoot, type);
    // A null stream means the upload does not match the template, which gives 400. Otherwise the
    // checked workbook is returned, named "validate_" plus the uploaded file's name.
    return stream == null
        ? Results.BadRequest("The file does not follow the import template.")
        : Results.File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "validate_" + file.FileName);
});

categories.MapGet("{type}/export/word", async (Guid applicationId, string type, IBaseCategoryImportExportService service, int currentPage = 1, int pageSize = 20) =>
{
    // The query model's Type stays unset, and only one page is exported: by default page 1 with 20
    // rows.
    var queryModel = new BaseCategoryQueryModel { CurrentPage = currentPage, PageSize = pageSize };
    var stream = await service.ExportWordCategories(applicationId, type, queryModel, webRoot);
    return Results.File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.wordprocessingml.document", type + ".docx");
});

// Path.GetFileName drops any directories from the query-string filename, so the job writes only
// inside the Csv folder. Hangfire creates the service when the job runs, not at request time.
categories.MapPost("{type}/export/csv", (Guid applicationId, string type, string filename, IBackgroundJobClient jobs) =>
    Enqueued(jobs.Enqueue<BaseCategoryImportExportService>(service =>
        service.ExportCsvCategories(applicationId, type, csvFolder, Path.GetFileName(filename)))));

// The full path is built before enqueueing, so the job receives it as its argument.
categories.MapPost("import/csv", (Guid applicationId, string filename, IBackgroundJobClient jobs) =>
    Enqueued(jobs.Enqueue<BaseCategoryImportExportService>(service =>
        service.ImportCsvCategories(applicationId, Path.Combine(csvFolder, Path.GetFileName(filename))))));

app.Run();

// A null job id means enqueuing was refused, which gives 409.
static IResult Enqueued(string jobId) =>
    jobId == null ? Results.Conflict("An identical job is still queued.") : Results.Ok(new { jobId });
