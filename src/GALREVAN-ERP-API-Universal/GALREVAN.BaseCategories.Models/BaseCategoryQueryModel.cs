namespace GALREVAN.BaseCategories.Models
{
    /// <summary>
    /// Paging and type filter of a category query; pages count from 1
    /// </summary>
    public class BaseCategoryQueryModel
    {
        public string Type { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
    }
}
