/*
 * Keeps a production timer on a networked object's ZDO as a start time in ticks plus a
 * non-negative float accumulator, both stored under hashes the caller supplies. Writes happen only
 * on the owner, and NaN, infinite or negative accumulator values are stored and read back as 0.
 * InitializePersistentTimer seeds the fields without overwriting a stored start. GetDeltaTime then
 * consumes the elapsed time, and ResetProductionClock restarts both fields.
 */
using UnityEngine;

namespace Producers
{
    internal static class Producers_PersistentTimer
    {
        /// <summary>
        /// Returns the seconds since the stored start and moves the start to now, so each call
        /// hands out only new time. For example, a start 10 s back returns 10, and an immediate
        /// repeat returns about 0. A missing or out-of-range start counts as now and gives 0, and a
        /// start in the future is clamped to 0.
        /// </summary>
        internal static double GetDeltaTime(ZNetView nview, int startTimeHash)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null)
                return 0.0;

            System.DateTime now = ZNet.instance.GetTime();
            ZDO zdo = nview.GetZDO();
            long startTicks = zdo.GetLong(startTimeHash, now.Ticks);

            System.DateTime startTime = startTicks >= System.DateTime.MinValue.Ticks &&
                                        startTicks <= System.DateTime.MaxValue.Ticks
                ? new System.DateTime(startTicks)
                : now;

            double delta = (now - startTime).TotalSeconds;
            if (delta < 0.0) delta = 0.0;
            zdo.Set(startTimeHash, now.Ticks);

            return delta;
        }

        internal static float GetAccumulator(ZNetView nview, int accumulatorHash)
        {
            if (nview == null || !nview.IsValid())
                return 0f;

            float value = nview.GetZDO().GetFloat(accumulatorHash, 0f);
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value;
        }

        internal static void SetAccumulator(ZNetView nview, int accumulatorHash, float value)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;

            nview.GetZDO().Set(accumulatorHash,
                float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value);
        }

        internal static void ResetProductionClock(ZNetView nview, int startTimeHash, int accumulatorHash)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;

            SetAccumulator(nview, accumulatorHash, 0f);

            if (ZNet.instance == null)
                return;

            nview.GetZDO().Set(startTimeHash, ZNet.instance.GetTime().Ticks);
        }

        internal static void InitializePersistentTimer(ZNetView nview, int startTimeHash, int accumulatorHash)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;

            ZDO zdo = nview.GetZDO();

            if (ZNet.instance != null)
            {
                // Zero marks an unset start, so an existing clock survives re-initialization.
                long existingStartTicks = zdo.GetLong(startTimeHash, 0L);
                if (existingStartTicks == 0L)
                {
                    zdo.Set(startTimeHash, ZNet.instance.GetTime().Ticks);
                }
            }

            float existingAccumulator = zdo.GetFloat(accumulatorHash, 0f);
            if (float.IsNaN(existingAccumulator) || float.IsInfinity(existingAccumulator) || existingAccumulator < 0f)
            {
                zdo.Set(accumulatorHash, 0f);
            }
        }
    }
}
