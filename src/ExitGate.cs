/*
 * Decides when movement or input ends the saver. After Arm records a start position, ShouldExit
 * stays false for 1.5 seconds. It then returns true on any input or on movement of more than 6
 * pixels on either axis. Before Arm it is always false.
 */
using System.Drawing;
namespace Sparresan.ScreenSaver;
internal sealed class ExitGate
{
    private Point origin;
    private DateTime armedAt;
    private bool ready;
    public void Arm(Point position, DateTime now) { origin = position; armedAt = now.AddSeconds(1.5); ready = true; }
    /// <summary>
    /// Widening to long keeps the subtraction from overflowing for extreme coordinates.
    /// </summary>
    public bool ShouldExit(Point position, bool input, DateTime now)
        => ready && now >= armedAt && (input || Math.Abs((long)position.X - origin.X) > 6 || Math.Abs((long)position.Y - origin.Y) > 6);
}
