/*
 * Holds one page of items with paging numbers; Items starts as an empty list.
 */
using System.Collections.Generic;

namespace SensoryProfileAssessment.Model.Entities
{
    public class PagedListResult<T>
    {
        public List<T> Items { get; set; } = new List<T>();
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
    }
}
