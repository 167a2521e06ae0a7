using System.Collections.Generic;
using System.Data.Entity.Core.Objects;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The rows of a stored procedure written in C#, handed out as the ObjectResult its callers
    /// expect of a procedure called through Entity Framework.
    /// </summary>
    public sealed class ObjectResultList<T> : ObjectResult<T>
    {
        private readonly List<T> rows;

        public ObjectResultList(IEnumerable<T> rows)
        {
            this.rows = new List<T>(rows);
        }

        public override IEnumerator<T> GetEnumerator()
        {
            return rows.GetEnumerator();
        }
    }
}
