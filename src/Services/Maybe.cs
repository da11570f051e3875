namespace LANNOLOR.Services
{
    /// <summary>
    /// A value that may be absent: a null value gives HasValue false.
    /// </summary>
    public class Maybe<T>
    {
        public Maybe(T value)
        {
            Value = value;
            HasValue = value != null;
        }

        public bool HasValue { get; private set; }

        public T Value { get; private set; }
    }

    public static class Maybe
    {
        public static Maybe<T> Empty<T>()
        {
            return new Maybe<T>(default(T));
        }

        public static Maybe<T> ToMaybe<T>(this T value)
        {
            return new Maybe<T>(value);
        }
    }
}
