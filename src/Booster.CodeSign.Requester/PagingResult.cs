/*
 * Generic page of results: the values, plus page size, page count, total count and current page
 * number.
 */
using System.Collections.Generic;

namespace Pomelo.CodeSign.Requester
{
    public class PagingResult<T>
    {
        public IEnumerable<T> values { get; set; }
        public long pageSize { get; set; }
        public long pageCount { get; set; }
        public long total { get; set; }
        public long currentPage { get; set; }
    }
}
