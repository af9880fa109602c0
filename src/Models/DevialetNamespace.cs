/*
 * The three kinds of target a controller can address: a single device, a system or a group.
 */
namespace ixteVia.Models
{
    // Namespace detection
    public enum DevialetNamespace
    {
        Devices,
        Systems,
        Groups
    }
}
