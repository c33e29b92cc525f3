/*
 * Declares the base-category import/export contract: Excel import and validation take an uploaded
 * file plus a web root and a type string, while the Word export, CSV export and CSV import work
 * from an application id with paths supplied by the caller.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GALREVAN.Framework.Constants;
using Microsoft.AspNetCore.Http;
using GALREVAN.BaseService.Entities;
using GALREVAN.BaseService.ImportExportCommon.Models;
using GALREVAN.BaseCategory.ImportExportBusiness.Handler;
using GALREVAN.BaseCategories.Models;

namespace GALREVAN.BaseCategory.ImportExportBusiness
{
    public interface IBaseCategoryImportExportService
    {
        /// <summary>
        /// Only this Excel entry point also takes an actor id, and it returns an import result
        /// model rather than a stream.
        /// </summary>
        Task<BaseCategoryResponseImportModel> ImportExcel(
            Guid applicationId, Guid actorId,
            IFormFile file, string webRoot, string type);

        /// <summary>
        /// DownloadValidateExcel and GetResultValidate take identical arguments; the first yields a
        /// stream, the second a result model.
        /// </summary>
        Task<MemoryStream> DownloadValidateExcel(
            Guid applicationId,
            IFormFile file,
            string webRoot,
            string type);

        Task<BaseCategoryResponseImportModel> GetResultValidate(
            Guid applicationId,
            IFormFile file,
            string webRoot,
            string type);

        Task<MemoryStream> ExportWordCategories(Guid applicationId, string type,
            BaseCategoryQueryModel queryModel, string rootPath);
        /// <summary>
        /// Returns no stream, so the caller supplies rootPath and filename instead.
        /// </summary>
        Task ExportCsvCategories(
            Guid applicationId,
            string type,
            string rootPath,
            string filename);

        Task ImportCsvCategories(
            Guid applicationId,
            string filePath);
    }
}
