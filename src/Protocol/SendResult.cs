/*
 * Whether writing a frame to a session's pipe succeeded or threw.
 */
namespace EasiNote.Server.Protocol
{
    public enum SendResult
    {
        Success,
        Failed
    }
}
