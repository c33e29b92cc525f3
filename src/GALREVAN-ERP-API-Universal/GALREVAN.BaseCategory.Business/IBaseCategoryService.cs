/*
 * Declares the category operations, scoped by application id and category type.
 * BaseCategoryService implements it over an in-memory list: there, GetAllAsync lists every type
 * when no type is given, and UpdateAsync adds a category whose id it does not find.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Common;

namespace GALREVAN.BaseCategory.Business
{
    public interface IBaseCategoryService
    {
        Task<List<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type);

        Task<bool> IsCodeAvailable(Guid applicationId, string type, Guid? id, string code);

        Task<BaseCategoryEntity> FindByAliasAsync(Guid applicationId, string type, string alias);

        Task AddAsync(Guid applicationId, string type, List<BaseCategoryEntity> categories, Guid actorId);

        Task<Pagination<BaseCategoryEntity>> GetAllAsync(Guid applicationId, string type, BaseCategoryQueryModel queryModel);

        Task UpdateAsync(Guid applicationId, string type, Guid id, BaseCategoryEntity category, Guid actorId);
    }
}
