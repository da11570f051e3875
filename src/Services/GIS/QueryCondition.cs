/*
 * One test in the filter that BaseGisRepository's Get takes; this class only stores its three
 * parts, and each repository decides how to apply them.
 */
namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// Compares the attribute named Item with Value.
    /// </summary>
    public class QueryCondition
    {
        public QueryCondition(string item, QueryOperator queryOperator, object value)
        {
            Item = item;
            QueryOperator = queryOperator;
            Value = value;
        }

        public string Item { get; private set; }

        public QueryOperator QueryOperator { get; private set; }

        public object Value { get; private set; }
    }
}
