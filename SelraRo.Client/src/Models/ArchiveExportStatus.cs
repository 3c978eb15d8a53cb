/*
 * Archive export states, from Pending through Converting, ending with Completed and Failed.
 */
namespace SelraRo.Client.Models;

public enum ArchiveExportStatus
{
    Pending,
    Preparing,
    Downloading,
    Retrying,
    Converting,
    Completed,
    Failed
}
