using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Communicate;

namespace Communicate.Tests {
    /// <summary>
    /// Gives each test its own server data folder (two accounts, two devices) and a new
    /// DataTransceiver; keeps what its events deliver and the texts of the error boxes it shows,
    /// closing each box; tears the native libraries down after the test.
    /// </summary>
    public abstract class TransceiverTestBase : IDisposable {
        protected readonly string _sServerDir = Path.Combine(Path.GetTempPath(), "mvs-" + Guid.NewGuid().ToString("N"));
        protected readonly DataTransceiver _transceiver;
        /// <summary>
        /// One entry a request data item: "kind deviceID channel text".
        /// </summary>
        protected readonly List<string> _lstItems = new List<string>();
        /// <summary>
        /// One entry an event: "kind data".
        /// </summary>
        protected readonly List<string> _lstEvents = new List<string>();
        protected readonly List<string> _lstBoxTexts = new List<string>();
        private readonly Timer _timerBoxCloser = new Timer { Interval = 50 };

        protected TransceiverTestBase()
        {
            Directory.CreateDirectory(_sServerDir);
            File.WriteAllText(Path.Combine(_sServerDir, "users.txt"), "admin secret 1\nviewer pass 2\n");
            File.WriteAllText(Path.Combine(_sServerDir, "devices.txt"), "D001 4 113.25 23.12\nD002 2 114.05 22.54\n");
            Environment.SetEnvironmentVariable("MVS_SERVER_DIR", _sServerDir);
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
            _transceiver.OnRequestDataReceive += (nLoginHandle, sDeviceID, nChannelID, nOperateType, pDataBuffer, nBufferLenth, nReserved1, nReserved2, dwUserData1, dwUserData2) => {
                var pData = new byte[nBufferLenth];
                Marshal.Copy(pDataBuffer, pData, 0, nBufferLenth);
                _lstItems.Add(nOperateType + " " + sDeviceID + " " + nChannelID + " " + Encoding.UTF8.GetString(pData));
            };
            _transceiver.OnEventNotify += (hLogin, nNotifyType, nData, nReserved1, nReserved2, dwUserData1, dwUserData2) => {
                _lstEvents.Add(nNotifyType + " " + nData);
            };
        }

        protected static DataTransceiver CreateTransceiver()
        {
            return new DataTransceiver(1000, false, 0, false, 0, 4096, 4096);
        }

        protected int Login(string sUserName = "admin", string sPwd = "secret")
        {
            int nUserType = 0;
            return _transceiver.Connect2Server("127.0.0.1", 6605, sUserName, sPwd, ref nUserType);
        }

        /// <summary>
        /// Makes a call with the data folder as the current folder, so a bare file name lands there.
        /// </summary>
        protected void InServerDir(Action fnCall)
        {
            string sCurrentDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _sServerDir;
            try {
                fnCall();
            }
            finally {
                Environment.CurrentDirectory = sCurrentDirectory;
            }
        }

        public void Dispose()
        {
            _transceiver.Disconnect();
            DataTransceiver.Release();
            _timerBoxCloser.Dispose();
            Directory.Delete(_sServerDir, true);
        }
    }
}
