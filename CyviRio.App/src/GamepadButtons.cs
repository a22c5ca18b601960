using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>The <see cref="PadSnapshot"/> button bits under the names the DualSense design uses.</summary>
internal static class GamepadButtons
{
    public const ushort Up = PadSnapshot.DPadUp, Down = PadSnapshot.DPadDown, Left = PadSnapshot.DPadLeft, Right = PadSnapshot.DPadRight;
    public const ushort Start = PadSnapshot.Start, Back = PadSnapshot.Back, Guide = PadSnapshot.Guide;
    public const ushort LeftThumb = PadSnapshot.LeftStick, RightThumb = PadSnapshot.RightStick;
    public const ushort LeftShoulder = PadSnapshot.LeftBumper, RightShoulder = PadSnapshot.RightBumper;
    public const ushort Cross = PadSnapshot.A, Circle = PadSnapshot.B, Square = PadSnapshot.X, Triangle = PadSnapshot.Y;
}
