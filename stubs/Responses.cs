// Stand-in for the maker's GALREVAN.Framework: the response bodies of the API.
using System.Collections.Generic;

namespace GALREVAN.Framework.Common.Responses
{
    public class ResponseObject<T>
    {
        public T Data { get; set; }
        public string Message { get; set; }
    }

    public class ResponseList<T> : ResponseObject<List<T>>
    {
    }

    public class ResponsePagination<T> : ResponseList<T>
    {
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public long TotalCount { get; set; }
    }
}
