/*
 * Data types a statistic may hold, with Unknown as the zero default.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public enum XStatisticDataType
    {
        Unknown,
        Integer,
        Double,
        Decimal,
        Float,
        Boolean,
        String,
        Enum
    }
}
