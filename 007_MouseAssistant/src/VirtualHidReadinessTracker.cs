/*
 * Counts distinct virtual bus arrivals and keeps the device paths whose registration failed, so
 * callers can retry them once the required number of buses is present. All state sits behind one
 * lock, and paths compare without regard to case. While disabled, arrivals never report readiness
 * and retries are not recorded; disabling also clears both sets.
 */
using System.Collections.Generic;

namespace MouseAssistant
{
    internal sealed class VirtualHidReadinessTracker
    {
        private const string ElcVirtualBusIdentifier = "ELCVIRTUALBUS";
        /// <summary>
        /// Readiness is reported only on the arrival that brings the count to exactly this number;
        /// extra buses beyond it do not report again.
        /// </summary>
        private const int requiredVirtualBusCount = 4;

        private readonly HashSet<string> arrivedVirtualBusInstancePaths = new(System.StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> pendingArrivalInstancePaths = new(System.StringComparer.OrdinalIgnoreCase);
        private readonly object gate = new();
        private bool isEnabled;

        public void SetEnabled(bool enabled)
        {
            lock (gate)
            {
                isEnabled = enabled;
                if (!enabled)
                {
                    arrivedVirtualBusInstancePaths.Clear();
                    pendingArrivalInstancePaths.Clear();
                }
            }
        }

        private static bool IsVirtualBus(string instancePath)
        {
            // A path counts as a virtual bus when it contains the identifier anywhere, ignoring
            // case.
            return !string.IsNullOrEmpty(instancePath) &&
                   instancePath.Contains(ElcVirtualBusIdentifier, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Records an arrival and tells whether all required virtual buses have now arrived.
        /// </summary>
        public bool NotifyArrival(string instancePath)
        {
            if (!IsVirtualBus(instancePath))
            {
                return false;
            }

            lock (gate)
            {
                if (!isEnabled)
                {
                    return false;
                }

                // Add returns false for a path already seen, so a repeated arrival cannot report
                // twice. For example, buses A, B, C and D give false, false, false, true, and a
                // second D gives false; if one bus is removed and arrives again, the count returns
                // to four and readiness is reported again.
                return arrivedVirtualBusInstancePaths.Add(instancePath) &&
                    arrivedVirtualBusInstancePaths.Count == requiredVirtualBusCount;
            }
        }

        /// <summary>
        /// Removal works even while disabled and drops the path from both sets, so a device that
        /// has left is never retried.
        /// </summary>
        public void NotifyRemoval(string instancePath)
        {
            if (string.IsNullOrEmpty(instancePath))
            {
                return;
            }

            lock (gate)
            {
                arrivedVirtualBusInstancePaths.Remove(instancePath);
                pendingArrivalInstancePaths.Remove(instancePath);
            }
        }

        public void MarkPendingRetry(string instancePath)
        {
            if (string.IsNullOrEmpty(instancePath))
            {
                return;
            }

            lock (gate)
            {
                if (!isEnabled)
                {
                    return;
                }

                pendingArrivalInstancePaths.Add(instancePath);
            }
        }

        public void Complete(string instancePath)
        {
            if (string.IsNullOrEmpty(instancePath))
            {
                return;
            }

            lock (gate)
            {
                pendingArrivalInstancePaths.Remove(instancePath);
            }
        }

        public IReadOnlyList<string> TakePendingSnapshot()
        {
            lock (gate)
            {
                // Returns a copy so the caller can iterate while the set changes; an empty set
                // yields a shared empty array.
                return pendingArrivalInstancePaths.Count == 0
                    ? System.Array.Empty<string>()
                    : new List<string>(pendingArrivalInstancePaths);
            }
        }
    }
}
