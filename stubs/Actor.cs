// Stand-in for the maker's GALREVAN.Framework: the signed-in user of a request.
using System;

namespace GALREVAN.Framework.Common
{
    public class Actor
    {
        public Guid UserId { get; set; }
        public Guid ApplicationId { get; set; }
    }
}
