/*
 * Passes written chunk sizes to a RollingSpeed and exposes its current speed and reset.
 */
namespace DorroRen.Services;

public sealed class WriteSpeedMonitor
{
    private readonly RollingSpeed _rolling = new RollingSpeed(5d, 0.2);

    public void Record(long chunkBytes) => _rolling.SampleChunk(chunkBytes);

    public double CurrentSpeed() => _rolling.CurrentSpeed();

    public void Reset() => _rolling.Clear();
}
