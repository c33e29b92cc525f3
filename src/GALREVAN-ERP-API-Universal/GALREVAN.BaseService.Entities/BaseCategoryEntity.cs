using System;

namespace GALREVAN.BaseService.Entities
{
    /// <summary>
    /// Base category (customer group, product group, product type).
    /// The CSV export writes these properties in this order and the CSV import reads them back by index.
    /// </summary>
    public class BaseCategoryEntity
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }
        public string Code { get; set; }
        public string Alias { get; set; }
        public string CompletePath { get; set; }
        public string CompleteCode { get; set; }
        public string CompleteName { get; set; }
        public string Detail { get; set; }
        public string Description { get; set; }
        public int? Order { get; set; }
        public Guid ApplicationId { get; set; }
        public byte Status { get; set; }
        public bool IsDeleted { get; set; }
        public string ImageUrl { get; set; }
        public int? c_left { get; set; }
        public int? c_right { get; set; }
        public int? c_level { get; set; }
        public string MetadataContent { get; set; }
        public string MetaContentType { get; set; }
        public string LabelsJson { get; set; }
        public bool IsActive { get; set; }
        public DateTime? CreatedOnDate { get; set; }
    }
}
