/*
 * Holds one trigger primitive's entry-detection state. A sampled position counts as touching the
 * primitive's local bounding box if it lies inside the box or if the segment from the previous
 * sample crosses it. EntryGate then applies the Once and Cooldown tags. Positions are stored in
 * the primitive's local space.
 */
using System;
using UnityEngine;

namespace GymMaps;

internal sealed class TrackedPrimitive
{
    public GameObject Object;
    public Bounds LocalBounds;
    public TriggerTags Tags;
    public EntryGate Gate = new();
    public Vector3 Previous;
    public bool HasPrevious;

    public bool Entered(Vector3 position, double now)
    {
        var local = Object.transform.InverseTransformPoint(position);
        bool overlapping = LocalBounds.Contains(local);
        // On the first sample there is no previous point, so only overlap can count.
        bool crossed = HasPrevious && SegmentIntersects(Previous, local, LocalBounds);
        Previous = local;
        HasPrevious = true;
        return Gate.Step(overlapping, crossed, now, Tags.Once, Tags.Cooldown);
    }

    /// <summary>
    /// A slab test clips t in [0,1] against each axis; the segment hits the box if some t survives.
    /// Example: on x from -1 to 3 with box x [0,1], t runs 0.25 to 0.5.
    /// </summary>
    internal static bool SegmentIntersects(Vector3 a, Vector3 b, Bounds box)
    {
        float near = 0f, far = 1f;
        var min = box.min; var max = box.max;
        for (int axis = 0; axis < 3; axis++)
        {
            float delta = b[axis] - a[axis];
            if (Math.Abs(delta) < 0.00000001f)
            {
                // When the segment is parallel to an axis, it must already lie within that axis's
                // range.
                if (a[axis] < min[axis] || a[axis] > max[axis]) return false;
                continue;
            }
            float t0 = (min[axis] - a[axis]) / delta;
            float t1 = (max[axis] - a[axis]) / delta;
            if (t0 > t1) { float swap = t0; t0 = t1; t1 = swap; }
            near = Math.Max(near, t0); far = Math.Min(far, t1);
            if (near > far) return false;
        }
        return true;
    }
}
