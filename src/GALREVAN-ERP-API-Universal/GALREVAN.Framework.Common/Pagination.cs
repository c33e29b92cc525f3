using System.Collections.Generic;

namespace GALREVAN.Framework.Common
{
    /// <summary>
    /// One page of a query
    /// </summary>
    public class Pagination<T>
    {
        public IEnumerable<T> Content { get; set; }
        public int TotalPages { get; set; }
    }
}
