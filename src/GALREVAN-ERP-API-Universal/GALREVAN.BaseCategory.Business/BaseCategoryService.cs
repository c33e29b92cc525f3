/*
 * Holds the categories of all applications in one list for the life of the process and serves
 * lookups, code checks, paging, inserts and upserts from it, each filtered by application id.
 * ListAllAsync, GetAllAsync, AddAsync and UpdateAsync lock the list for their whole work.
 * IsCodeAvailable and FindByAliasAsync search the copy that ListAllAsync returns. Every method
 * finishes synchronously and returns a completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Common;

namespace GALREVAN.BaseCategory.Business
{
    /// <summary>
    /// The module's category store: the categories of every application, kept in memory for the process
    /// </summary>
    public class BaseCategoryService : IBaseCategoryService
    {
        /// <summary>
        /// Also serves as the lock object. It stores the callers' own entity objects, so changing
        /// an object after AddAsync or UpdateAsync changes the stored category.
        /// </summary>
        private readonly List<BaseCategoryEntity> _categories = new List<BaseCategoryEntity>();

        public Task<List<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type)
        {
            lock (_categories)
            {
                // ToList copies the matches while the lock is held, so callers can enumerate them
                // after it is released. Type must match exactly, and a null type matches only
                // categories whose Type is null.
                return Task.FromResult(_categories.Where(x => x.ApplicationId == applicationId && x.Type == type).ToList());
            }
        }

        public async Task<bool> IsCodeAvailable(Guid applicationId, string type, Guid? id, string code)
        {
            var categories = await ListAllAsync(applicationId, type);
            // A code is taken when another category of the same application and type has it as
            // Code or Alias. Passing the edited category's id skips that category: for A with Code
            // "X", id A gives true, and a null id gives false, because no Guid equals null.
            return !categories.Any(x => x.Id != id && (x.Code == code || x.Alias == code));
        }

        public async Task<BaseCategoryEntity> FindByAliasAsync(Guid applicationId, string type, string alias)
        {
            if (string.IsNullOrEmpty(alias))
            {
                return null;
            }

            var categories = await ListAllAsync(applicationId, type);
            return categories.FirstOrDefault(x => x.Alias == alias);
        }

        public Task AddAsync(Guid applicationId, string type, List<BaseCategoryEntity> categories, Guid actorId)
        {
            lock (_categories)
            {
                foreach (var category in categories)
                {
                    // Any id the caller set is replaced, so each added category gets a new id.
                    category.Id = Guid.NewGuid();
                    category.ApplicationId = applicationId;
                    // Only a null Code falls back to the Alias; an empty Code is kept.
                    category.Code ??= category.Alias;
                    _categories.Add(category);
                }
            }

            return Task.CompletedTask;
        }

        public Task<Pagination<BaseCategoryEntity>> GetAllAsync(Guid applicationId, string type, BaseCategoryQueryModel queryModel)
        {
            // The route type wins. The query model's Type is used only when the route type is
            // empty, and when both are empty every type of the application is listed.
            var filterType = string.IsNullOrEmpty(type) ? queryModel.Type : type;
            lock (_categories)
            {
                var categories = _categories
                    .Where(x => x.ApplicationId == applicationId && (string.IsNullOrEmpty(filterType) || x.Type == filterType))
                    .ToList();
                // Example: 45 matches with PageSize 20 give TotalPages (45 + 19) / 20 = 3, and
                // CurrentPage 3 skips 40 and returns 5. PageSize must be positive, since 0 divides
                // by zero. A CurrentPage below 1 gives a negative skip, which Skip treats as 0.
                return Task.FromResult(new Pagination<BaseCategoryEntity>
                {
                    Content = categories.Skip((queryModel.CurrentPage - 1) * queryModel.PageSize).Take(queryModel.PageSize).ToList(),
                    TotalPages = (categories.Count + queryModel.PageSize - 1) / queryModel.PageSize
                });
            }
        }

        public Task UpdateAsync(Guid applicationId, string type, Guid id, BaseCategoryEntity category, Guid actorId)
        {
            lock (_categories)
            {
                // Upsert: the incoming object takes the route id and application id. It then
                // replaces the matching category at its list position, or is appended when none
                // matches.
                category.Id = id;
                category.ApplicationId = applicationId;
                var index = _categories.FindIndex(x => x.ApplicationId == applicationId && x.Id == id);
                if (index >= 0)
                {
                    _categories[index] = category;
                }
                else
                {
                    _categories.Add(category);
                }
            }

            return Task.CompletedTask;
        }
    }
}
