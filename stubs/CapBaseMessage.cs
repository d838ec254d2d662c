// Stand-in for the maker's GALREVAN.Framework: the body of a CAP event sent between services.
using System;

namespace GALREVAN.Framework.Services.CAP
{
    public class CapBaseMessage<T>
    {
        public Guid ApplicationId { get; set; }
        public T Content { get; set; }
    }
}
