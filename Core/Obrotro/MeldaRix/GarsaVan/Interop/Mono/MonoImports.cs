/*
 * Callback signature for file notifications, with reasons add, delete, modify and rename backed by
 * uint values 0 to 3.
 */
namespace Obrotro.MeldaRix.GarsaVan.Interop.Mono
{
    public delegate void SfFileEventCallback(string orgfile, string modfile, SfFileNotificationReason reason);

    public enum SfFileNotificationReason : uint
    {
        sf_notify_reason_add,
        sf_notify_reason_del,
        sf_notify_reason_mod,
        sf_notify_reason_ren
    }
}
