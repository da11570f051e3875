/*
 * The six comparisons a QueryCondition can make against its Value.
 */
namespace LANNOLOR.Services.GIS
{
    public enum QueryOperator
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual
    }
}
