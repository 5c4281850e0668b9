/*
 * Turns a device's stream of input reports into single button-down and button-up events. The
 * previous down-button set for each device lives in _prevDown, seeded by Prime or by the first
 * detection call. Each detection compares that set with the one HidButtonMapper decodes from the
 * current report. TryDetectButtonDown and TryDetectButtonUp share the stored state. The down check
 * advances it only when it reports a press; the up check advances it every time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CaltaNo.Universal.Bindings.HidInterop;

namespace CaltaNo.Universal.Bindings
{
    internal sealed class HidButtonEdgeDetector
    {
        private readonly Dictionary<nint, HashSet<int>> _prevDown = new();
        private readonly HidButtonMapper _mapper = new();

        /// <summary>
        /// Clearing the mapper also frees its cached preparsed data, so device maps are rebuilt on
        /// the next report.
        /// </summary>
        public void Reset()
        {
            _prevDown.Clear();
            _mapper.Clear();
        }

        public void Prime(nint device, byte[] report)
        {
            var now = _mapper.GetDownButtons(device, report);
            _prevDown[device] = now;
        }

        public bool TryDetectButtonDown(nint device, byte[] report, out int button)
        {
            button = -1;

            var now = _mapper.GetDownButtons(device, report);

            if (!_prevDown.TryGetValue(device, out var prev))
            {
                _prevDown[device] = now;
                return false;
            }

            int maxButton = _mapper.GetMaxButton(device);

            // Scanning from 1 returns the lowest newly pressed button. When two buttons go down in
            // one report, only the lower one is reported, because the stored state then already
            // holds both.
            for (int i = 1; i <= maxButton; i++)
            {
                if (!prev.Contains(i) && now.Contains(i))
                {
                    button = i;
                    // State is updated when a press is reported, so it is reported once and not
                    // again on the next identical report.
                    _prevDown[device] = now;
                    return true;
                }
            }

            // With no press the state is left for TryDetectButtonUp, which the caller runs next on
            // the same report; updating it here would hide every release from it.
            return false;
        }

        public bool TryDetectButtonUp(nint device, byte[] report, out int button)
        {
            button = -1;

            var now = _mapper.GetDownButtons(device, report);

            if (!_prevDown.TryGetValue(device, out var prev))
            {
                _prevDown[device] = now;
                return false;
            }

            int maxButton = _mapper.GetMaxButton(device);

            // Releases are also found lowest first. As with presses, other buttons released in the
            // same report are absorbed into the new state.
            for (int i = 1; i <= maxButton; i++)
            {
                if (prev.Contains(i) && !now.Contains(i))
                {
                    button = i;
                    _prevDown[device] = now;
                    return true;
                }
            }

            // Advancing here even without a release keeps the stored set current for the next
            // report.
            _prevDown[device] = now;
            return false;
        }

        /// <summary>
        /// Reads only the current report and leaves the stored edge state untouched. Button numbers
        /// are the 1-based ones HidButtonMapper assigns.
        /// </summary>
        public bool IsButtonDown(nint device, byte[] report, int button1Based)
        {
            if (button1Based < 1)
                return false;

            var now = _mapper.GetDownButtons(device, report);
            return now.Contains(button1Based);
        }
    }
}
