/*
 * Holds one sequenced movement input: move axes, yaw, mode flags and speed.
 */
namespace Quaririx.Client;

internal struct PendingMove
{
    public uint Seq;
    public float Forward;
    public float Strafe;
    public float Yaw;
    public bool Jump;
    public bool Dive;
    public bool Fly;
    public bool Sprint;
    public float Speed;
}
