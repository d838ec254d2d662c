// Stand-in for the maker's GALREVAN.Framework: the error that ApiControllerBase answers with 404.
using System;

namespace GALREVAN.Framework.Common.Exceptions
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }
}
