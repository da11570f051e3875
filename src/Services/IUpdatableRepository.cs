/*
 * Write operations a repository can offer: add, update and remove by id.
 */
namespace LANNOLOR.Services
{
    public interface IUpdatableRepository<TEntity, TId>
    {
        void Add(TEntity entity);

        void Update(TEntity entity);

        void Remove(TId id);
    }
}
