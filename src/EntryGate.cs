/*
 * Turns per-tick occupancy samples into entry events, limited by a fire-once flag and a cooldown
 * counted from the last event.
 */
namespace GymMaps;

public sealed class EntryGate
{
    private bool initialized, inside, fired;
    private double last = double.NegativeInfinity;

    public void ResetOccupancy() { initialized = false; inside = false; }

    public bool Step(bool nowInside, bool crossed, double time, bool once, double cooldown)
    {
        // The first sample only seeds occupancy, so starting inside never fires.
        if (!initialized) { initialized = true; inside = nowInside; return false; }
        bool enter = !inside && (nowInside || crossed);
        inside = nowInside;
        if (!enter || (once && fired) || time - last < cooldown) return false;
        fired = true; last = time; return true;
    }
}
