/*
 * Resamples a craft's radius and centre offset, given at ascending stations along an axis, into
 * evenly spaced samples, so At can look up the shape at any distance with one index and a linear
 * blend. Widest and FarthestShift record the largest radius and offset over those samples.
 */
using System;
using UnityEngine;

namespace LiveryStudio {
// The craft's centre offset and radius along an axis, resampled at even spacing from a
// handful of stations.
internal sealed class ShellProfile {
    public Vector3 origin, axis;
    private readonly float start, step;
    private readonly float[] radius;
    private readonly Vector3[] shift;
    public readonly float Widest;
    public readonly float FarthestShift;

    public ShellProfile(Vector3 origin, Vector3 axis, float[] at, Vector3[] offsets, float[] sizes, float spacing) {
        this.origin = origin;
        this.axis = axis;
        start = at[0];
        step = spacing;
        // Samples run from the first station past the last: stations 0..10 at spacing 3 give
        // ceil(3.33)+1 = 5 samples at 0, 3, 6, 9 and 12. The sample at 12 falls beyond the last
        // station and takes its values, blend clamped to 1.
        int samples = Math.Max(2, (int)Math.Ceiling((at[at.Length - 1] - at[0]) / spacing) + 1);
        radius = new float[samples];
        shift = new Vector3[samples];
        int seg = 0;
        for (int i = 0; i < samples; i++) {
            float s = start + i * spacing;
            while (seg < at.Length - 2 && at[seg + 1] < s) seg++;
            int a = Math.Min(at.Length - 1, seg + 1);
            float blend = at[a] - at[seg] < 0.0001f ? 0f
                : Mathf.Clamp01((s - at[seg]) / (at[a] - at[seg]));
            radius[i] = sizes[seg] + (sizes[a] - sizes[seg]) * blend;
            shift[i] = offsets[seg] + (offsets[a] - offsets[seg]) * blend;
            Widest = Mathf.Max(Widest, radius[i]);
            FarthestShift = Mathf.Max(FarthestShift, Mathf.Sqrt(Vector3.Dot(shift[i], shift[i])));
        }
    }

    public void At(float s, out Vector3 centre, out float size) {
        // Clamping to one step short of the end keeps a+1 in range: beyond the end a is the
        // second-last sample and blend is about 1, so the last values are returned.
        float at = Mathf.Clamp((s - start) / step, 0f, radius.Length - 1.0001f);
        int a = (int)at;
        float blend = at - a;
        size = radius[a] + (radius[a + 1] - radius[a]) * blend;
        centre = origin + axis * s + shift[a] + (shift[a + 1] - shift[a]) * blend;
    }
}
}
