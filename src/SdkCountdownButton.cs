/*
 * Adds a cooldown to an existing button. Start disables the button and appends the remaining
 * seconds to its idle text. A one-second WinForms timer counts down and then restores the idle
 * text. SetBusy keeps the button disabled during an operation, and the end of the countdown
 * respects that flag.
 */
using System;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    //  SdkCountdownButton - 60-second cooldown that disables a send-code button
    internal sealed class SdkCountdownButton : IDisposable
    {
        private readonly string _idleText;
        private readonly SdkButton _button;
        private readonly Timer _timer;
        private int _remaining;
        private bool _busy;

        internal SdkCountdownButton(SdkButton button, string idleText)
        {
            _button = button ?? throw new ArgumentNullException("button");
            // Null or blank idle text falls back to the localized send-code label.
            _idleText = string.IsNullOrWhiteSpace(idleText) ? AuthUiText.T("action.send_code") : idleText;
            _button.Text = _idleText;
            _timer = new Timer { Interval = 1000 };
            _timer.Tick += (s, e) => Tick();
        }

        internal void SetBusy(bool busy)
        {
            _busy = busy;
            _button.Enabled = !busy && _remaining <= 0;
        }

        internal void Start(int seconds = 60)
        {
            // Values below 1 become 1, so Start(0) still shows "(1s)" for one tick.
            _remaining = Math.Max(1, seconds);
            _timer.Start();
            UpdateText();
        }

        private void Tick()
        {
            // Start(3) shows 3s, then the ticks show 2s and 1s, and the third tick restores the
            // idle state.
            _remaining--;
            if (_remaining <= 0)
            {
                _remaining = 0;
                _timer.Stop();
                _button.Text = _idleText;
                _button.Enabled = !_busy;
                _button.ApplyColors();
            }
            else
            {
                UpdateText();
            }
        }

        private void UpdateText()
        {
            _button.Text = _idleText + "(" + _remaining + "s)";
            // The button is disabled here whatever the busy flag says; only the final tick
            // re-enables it.
            _button.Enabled = false;
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
