/*
 * Works out a painted object's size on screen from the camera's projection and skips drawing it
 * when that size falls below a pixel minimum.
 */
using UnityEngine;

// Paint with nothing to look at is work nobody sees: paint too small on screen is skipped.
namespace LiveryStudio
{
	internal static class PaintCull
	{
		const float DetailPx = 3f;
		/// <summary>
		/// Zero turns culling off for base paint.
		/// </summary>
		const float BasePx = 0f;

		// How many pixels the view is high at one metre of distance; zero outside flight or from an
		// orthographic camera.
		public static float Scale(Camera camera)
		{
			// m11 is the vertical focal scale; with a 60° view and 1080 pixels it gives about
			// 1.732 × 540 ≈ 935 pixels per metre at 1 m.
			return !HighLogic.LoadedSceneIsFlight || camera.orthographic ? 0f :
				camera.projectionMatrix.m11 * camera.pixelHeight * 0.5f;
		}

		// Whether paint of this kind is ever skipped; only detail paint has a minimum size.
		public static bool Culls(bool detail)
		{
			return (detail ? DetailPx : BasePx) > 0f;
		}

		// Whether the paint covers fewer pixels than its minimum; the active vessel's own paint is never skipped.
		public static bool TooSmall(float scale, Vector3 eye, Vector3 centre, float radius, bool detail,
			Part parent, Vessel active)
		{
			float minimum = detail ? DetailPx : BasePx;
			if (scale <= 0f || minimum <= 0f || radius <= 0f || active != null && parent.vessel == active)
				return false;
			float distance = Vector3.Distance(eye, centre) - radius;
			// Radius 1, scale 935 and 700 m to the surface give 2 × 935 / 700 ≈ 2.67 px, below 3,
			// so the paint is skipped. An eye inside the sphere is never skipped.
			return distance > 0f && (2f * radius) * scale / distance < minimum;
		}
	}
}
