/*
 * Update operators for statistics: replace, sum, minimum or maximum; Replace is zero.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public enum XStatisticOperator
    {
        Replace,
        Sum,
        Min,
        Max
    }
}
