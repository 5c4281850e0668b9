/*
 * Watches successive input reports per device and reports the first newly pressed button as a
 * binding string such as "Joystick Button 3". It keeps the previous report and the previous
 * down-button set for each device handle. Both are filled by Prime or by the first TryCapture
 * call. Decoding of reports is left to HidButtonMapper. Axis movement is not examined here; only a
 * button going down produces a capture.
 */
using System.Collections.Generic;
using System.Linq;

namespace CaltaNo.Universal.Bindings
{
    internal sealed class AxisAwareCaptureDetector
    {
        private readonly Dictionary<nint, byte[]> _last = new();
        private readonly Dictionary<nint, HashSet<int>> _btnPrev = new();

        private readonly HidButtonMapper _btnMapper = new();

        public void Prime(nint device, byte[] report)
        {
            _last[device] = report;
            _btnPrev[device] = _btnMapper.GetDownButtons(device, report);
        }

        public bool TryCapture(nint device, byte[] report, out string bindingText)
        {
            bindingText = string.Empty;

            // First report (or size mismatch)
            if (!_last.TryGetValue(device, out var prev) || prev == null || prev.Length != report.Length)
            {
                var down0 = _btnMapper.GetDownButtons(device, report);
                // On a first report, a button already held counts as the capture, and the lowest
                // number is chosen: held buttons {5, 2} give "Joystick Button 2".
                if (down0.Count > 0)
                {
                    int b0 = down0.Min();
                    bindingText = $"Joystick Button {b0}";
                    _btnPrev[device] = down0;
                    _last[device] = report;
                    return true;
                }

                _last[device] = report;
                _btnPrev[device] = down0;
                return false;
            }

            // Button press edge?
            var down = _btnMapper.GetDownButtons(device, report);

            // Without a stored set, prevDown stays null, so this report only seeds the state and
            // cannot produce a capture.
            if (!_btnPrev.TryGetValue(device, out var prevDown))
                _btnPrev[device] = down;

            if (prevDown != null)
            {
                int maxButton = _btnMapper.GetMaxButton(device);

                // Buttons are scanned from 1 upward, so when two go down in the same report the
                // lower number wins.
                for (int i = 1; i <= maxButton; i++)
                {
                    if (!prevDown.Contains(i) && down.Contains(i))
                    {
                        bindingText = $"Joystick Button {i}";
                        _btnPrev[device] = down;
                        _last[device] = report;
                        return true;
                    }
                }

                _btnPrev[device] = down;
            }

            _last[device] = report;
            return false;
        }
    }
}
