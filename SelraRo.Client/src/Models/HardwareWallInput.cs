/*
 * One input (HDMI channel) of a hardware video wall, as the wall state lists it. Records compare by
 * value, so a fresh state with the same inputs raises no change, and the tree node and the drag
 * data ("SelraRo.HardwareWallInput") carry it to the wall cell.
 */
namespace SelraRo.Client.Models;

public sealed record HardwareWallInput(long WallId, int Channel, string Name);
