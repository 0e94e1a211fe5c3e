/*
 * Choice of archive operation: none, copy or move, with None as zero.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public enum XArchiveOperation
    {
        None,
        Copy,
        Move
    }
}
