using System.Collections.Generic;
using System.Linq;

namespace LANNOLOR.Services
{
    /// <summary>
    /// A repository whose entities can be listed one by one. Contains and GetIds are answered from
    /// Get and GetAll unless a repository knows a cheaper way.
    /// </summary>
    public abstract class BaseDiscreteRepository<TEntity, TId> where TEntity : BaseEntity<TId>
    {
        public abstract Maybe<TEntity> Get(TId id);

        public abstract IEnumerable<TEntity> GetAll();

        public virtual bool Contains(TId id)
        {
            var entity = Get(id);
            return entity != null && entity.HasValue;
        }

        public virtual IEnumerable<TId> GetIds()
        {
            return GetAll().Select(entity => entity.Id).ToList();
        }
    }
}
