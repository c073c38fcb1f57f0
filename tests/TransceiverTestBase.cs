using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Communicate;

namespace Communicate.Tests {
    /// <summary>
    /// Gives each test a new DataTransceiver and closes every error box it shows, keeping the
    /// boxes' texts; tears the native libraries down after the test.
    /// </summary>
    public abstract class TransceiverTestBase : IDisposable {
        protected readonly DataTransceiver _transceiver;
        protected readonly List<string> _lstBoxTexts = new List<string>();
        private readonly Timer _timerBoxCloser = new Timer { Interval = 50 };

        protected TransceiverTestBase()
        {
            // The timer ticks inside the modal loop of a message box shown on this thread.
            _timerBoxCloser.Tick += (sender, e) => {
                var lstForms = new List<Form>();
                foreach (Form form in Application.OpenForms) {
                    lstForms.Add(form);
                }
                foreach (var form in lstForms) {
                    var fieldText = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    _lstBoxTexts.Add((string)fieldText.GetValue(form));
                    form.Close();
                }
            };
            _timerBoxCloser.Start();
            _transceiver = CreateTransceiver();
        }

        protected static DataTransceiver CreateTransceiver()
        {
            return new DataTransceiver(1000, false, 0, false, 0, 4096, 4096);
        }

        public void Dispose()
        {
            _transceiver.Disconnect();
            DataTransceiver.Release();
            _timerBoxCloser.Dispose();
        }
    }
}
