/*
 * Reports whether a camera is the combat add-on's active radar camera, read by reflection so that
 * a missing add-on just yields false.
 */
using System.Reflection;
using UnityEngine;

namespace LiveryStudio {
    internal static class BdArmoryRadar {
        /// <summary>
        /// Resolved once and stays null when the type or field is absent.
        /// </summary>
        private static readonly FieldInfo RadarCamera =
            System.Type.GetType("BDArmory.Radar.RadarUtils, BDArmory", throwOnError: false)
            ?.GetField("radarCam", BindingFlags.Static | BindingFlags.NonPublic);

        public static bool IsSampling(Camera camera) {
            // A cheap name check skips the reflection read for ordinary cameras.
            if (camera.name != "RadarCamera") {
                return false;
            }

            return RadarCamera?.GetValue(null) is Camera activeRadarCamera && activeRadarCamera == camera;
        }
    }
}
