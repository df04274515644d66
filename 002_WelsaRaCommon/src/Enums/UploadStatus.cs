/*
 * Upload outcome, failed or OK, with unknown as the zero default.
 */
namespace WelsaRa.Common.Enums
{
    public enum UploadStatus
    {
        unknown,
        failed,
        OK
    }
}
