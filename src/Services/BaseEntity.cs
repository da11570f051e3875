namespace LANNOLOR.Services
{
    /// <summary>
    /// An entity of the services framework, known by its Id.
    /// </summary>
    public abstract class BaseEntity<TId>
    {
        protected BaseEntity(TId id)
        {
            Id = id;
        }

        public TId Id { get; private set; }
    }
}
