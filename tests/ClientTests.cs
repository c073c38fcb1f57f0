/*
 * Drives DataTransceiver through its login, live view, recording, subscription, audio, device
 * command and serial port calls against the per-test server data folder. It checks the events,
 * request data items and error box texts that the base class collects. Many refused calls are
 * expected to show exactly one error box, though the serial port refusals show none, so tests
 * count _lstBoxTexts after good and bad calls. devices.txt gives D001 four channels and D002 two,
 * which decides the accepted channel numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Communicate;
using Xunit;

namespace Communicate.Tests {
    public class ClientTests : TransceiverTestBase {
        [Fact]
        public void Connect2ServerLogsInAndDisconnectOrLogoutEndTheLogin()
        {
            int nUserType = 0;
            Assert.Equal(0, _transceiver.Connect2Server("127.0.0.1", 6605, "viewer", "pass", ref nUserType));
            Assert.Equal(2, nUserType);
            // Each login raises event 1 carrying the user type, so the viewer login yields "1 2".
            Assert.Equal(new[] { "1 2" }, _lstEvents);
            Assert.Equal(0, _transceiver.RequestDeviceList());

            // Disconnect and Logout both end the login with event "2 0" and make RequestDeviceList
            // answer -1 until the next login. The admin logins that follow raise "1 1".
            _transceiver.Disconnect();
            Assert.Equal(-1, _transceiver.RequestDeviceList());
            Assert.Equal(0, Login());
            Assert.Equal(0, _transceiver.RequestDeviceList());

            _transceiver.Logout();
            Assert.Equal(-1, _transceiver.RequestDeviceList());
            Assert.Equal(0, Login());
            Assert.Equal(0, _transceiver.RequestDeviceList());
            Assert.Equal(new[] { "1 2", "2 0", "1 1", "2 0", "1 1" }, _lstEvents);
        }

        [Fact]
        public void AFailedLoginLeavesEveryCallRefused()
        {
            // A wrong password, an unknown user and an empty name all fail and raise no event.
            Assert.NotEqual(0, Login("admin", "wrong"));
            Assert.NotEqual(0, Login("nobody", "secret"));
            Assert.NotEqual(0, Login("", "secret"));
            Assert.Equal(-1, _transceiver.RequestDeviceList());
            Assert.False(_transceiver.StartAudioTalk("D001", true));
            // A refused StartRealPlay answers 0 here, the same value a bad channel gets below,
            // while a real play handle is expected to be above 0.
            Assert.Equal(0, _transceiver.StartRealPlay("D001", 0, IntPtr.Zero));
            Assert.Empty(_lstEvents);

            // After Release even a correct login on the existing instance fails.
            DataTransceiver.Release();
            Assert.NotEqual(0, Login());
        }

        [Fact]
        public void RequestDeviceListSendsOneItemADevice()
        {
            Login();
            Assert.Equal(0, _transceiver.RequestDeviceList());
            // Each item reads kind, device, channel, text: kind 1, channel -1, and the device's
            // line from devices.txt as the text.
            Assert.Equal(new[] { "1 D001 -1 D001 4 113.25 23.12", "1 D002 -1 D002 2 114.05 22.54" }, _lstItems);
        }

        [Fact]
        public void StartRealPlayOpensAHandleForAKnownChannel()
        {
            Login();
            Assert.Equal(0, _transceiver.StartRealPlay("", 0, IntPtr.Zero));
            // An empty device ID and channel -1 are refused without a box. Channel 2 on D002 shows
            // one, since D002 has only channels 0 and 1.
            Assert.Equal(0, _transceiver.StartRealPlay("D001", -1, IntPtr.Zero));
            Assert.Empty(_lstBoxTexts);
            Assert.Equal(0, _transceiver.StartRealPlay("D002", 2, IntPtr.Zero));
            Assert.Single(_lstBoxTexts);

            int nPlayHandle = _transceiver.StartRealPlay("D002", 1, IntPtr.Zero);
            Assert.True(nPlayHandle > 0);
            _transceiver.SetPlayerStretch(nPlayHandle, true);
            _transceiver.OpenSound(nPlayHandle);
            _transceiver.CloseSound(nPlayHandle);
            // After StopRealPlay the handle is gone, so the OpenSound that follows shows the
            // second box.
            _transceiver.StopRealPlay(nPlayHandle);
            Assert.Single(_lstBoxTexts);
            _transceiver.OpenSound(nPlayHandle);
            Assert.Equal(2, _lstBoxTexts.Count);
        }

        [Fact]
        public void RecordAndCapturePictureWriteTheNamedFiles()
        {
            Login();
            int nPlayHandle = _transceiver.StartRealPlay("D001", 3, IntPtr.Zero);
            string sRecordFile = Path.Combine(_sServerDir, "live.rec");
            // The record file gets a start line with the device and channel and a stop line. A
            // second StopRecord on the same handle shows a box.
            Assert.True(_transceiver.StartRecord(sRecordFile, nPlayHandle));
            _transceiver.StopRecord(nPlayHandle);
            string[] pRecordLines = File.ReadAllLines(sRecordFile);
            Assert.StartsWith("D001 3 start ", pRecordLines[0]);
            Assert.StartsWith("stop ", pRecordLines[1]);
            _transceiver.StopRecord(nPlayHandle);
            Assert.Single(_lstBoxTexts);

            // CapturePicture creates the missing folders and writes a BMP whose first two bytes
            // are "BM". A bare file name is taken relative to the current folder, hence
            // InServerDir.
            string sPicture = Path.Combine(_sServerDir, "pictures", "day", "shot.bmp");
            Assert.True(_transceiver.CapturePicture(sPicture, nPlayHandle));
            Assert.Equal("BM", Encoding.ASCII.GetString(File.ReadAllBytes(sPicture), 0, 2));
            InServerDir(() => Assert.True(_transceiver.CapturePicture("bare.bmp", nPlayHandle)));
            Assert.True(File.Exists(Path.Combine(_sServerDir, "bare.bmp")));
        }

        [Fact]
        public void SubscriptionsSendTheDevicesPosition()
        {
            Login();
            _transceiver.SubscribeGPS("D001", true);
            _transceiver.SubscribeAlarm("D002", true);
            _transceiver.GetLastOfflinePosition("D002");
            // The three calls deliver two kind 2 items, one per device, each holding that device's
            // position from devices.txt. The unknown D009 shows one box per call.
            Assert.Equal(new[] { "2 D001 -1 113.25 23.12", "2 D002 -1 114.05 22.54" }, _lstItems);
            Assert.Empty(_lstBoxTexts);
            _transceiver.SubscribeGPS("D009", true);
            _transceiver.SubscribeAlarm("D009", true);
            Assert.Equal(2, _lstBoxTexts.Count);
        }

        [Fact]
        public void AudioBroadcastReachesTheListedDevices()
        {
            Login();
            // A comma-separated list names the devices. Stopping D001 again after the pair was
            // stopped fails, and one unknown device in the list makes the whole start fail.
            Assert.True(_transceiver.StartAudioBroadcast("D001,D002"));
            Assert.True(_transceiver.StopAudioBroadcast("D001,D002"));
            Assert.True(_transceiver.StartAudioTalk("D002", true));
            Assert.Empty(_lstBoxTexts);
            Assert.False(_transceiver.StopAudioBroadcast("D001"));
            Assert.False(_transceiver.StartAudioBroadcast("D001,D009"));
            Assert.Equal(2, _lstBoxTexts.Count);
        }

        [Fact]
        public void GetFlowRateGrowsWithWhatTheLoginReceived()
        {
            ulong nFlowBefore = 0, nFlowAfter = 0;
            Login();
            Assert.True(_transceiver.GetFlowRate(ref nFlowBefore));
            _transceiver.RequestDeviceList();
            Assert.True(_transceiver.GetFlowRate(ref nFlowAfter));
            // The flow total grows by the bytes of the two device list texts, 19 + 19 = 38.
            Assert.Equal(nFlowBefore + (ulong)("D001 4 113.25 23.12".Length + "D002 2 114.05 22.54".Length), nFlowAfter);
        }

        [Fact]
        public void DeviceCommandsAnswerForAKnownDeviceAndChannel()
        {
            Login();
            Assert.True(_transceiver.PTZControl("D001", 3, 1, 0, 0));
            Assert.True(_transceiver.DeviceIOControl("D002", 1));
            Assert.True(_transceiver.DispatchText("D001", 0, 0, 0, 5, "Hello", 5));
            Assert.Empty(_lstBoxTexts);
            // PTZ channel 4 is past D001's channels 0 to 3. DispatchText fails when its length
            // argument 4 disagrees with the five characters of "Hello".
            Assert.False(_transceiver.PTZControl("D001", 4, 1, 0, 0));
            Assert.False(_transceiver.DeviceIOControl("D009", 1));
            Assert.False(_transceiver.DispatchText("D001", 0, 0, 0, 5, "Hello", 4));
            Assert.Equal(3, _lstBoxTexts.Count);
        }

        [Fact]
        public void DeviceRecordStopsOnlyWhatWasStarted()
        {
            Login();
            Assert.True(_transceiver.StartDevRecord("D002", 1, 0));
            Assert.True(_transceiver.StopDevRecord("D002", 1, 0));
            Assert.Empty(_lstBoxTexts);
            // A second stop of the same device recording fails with a box.
            Assert.False(_transceiver.StopDevRecord("D002", 1, 0));
            Assert.Single(_lstBoxTexts);
        }

        [Fact]
        public void SerialPortEchoesWhatIsSent()
        {
            int hTransparent = 0, hRefused = 0;
            Login();
            Assert.True(_transceiver.OpenCOMPort("D001", 2, 1, 0, 8, 9600, ref hTransparent));
            Assert.True(_transceiver.SendDataToCOMPort(hTransparent, new StringBuilder("AT+GPS"), 6));
            // The sent bytes come back unchanged as a kind 9 item with channel 2, the second
            // argument of OpenCOMPort.
            Assert.Equal(new[] { "9 D001 2 AT+GPS" }, _lstItems);
            Assert.True(_transceiver.CloseCOMPort(hTransparent));
            Assert.False(_transceiver.SendDataToCOMPort(hTransparent, new StringBuilder("AT"), 2));

            // Changing the fifth argument from 8 to 9, the third from 1 to 3, the sixth from 9600
            // to 0, or the device to D009 is refused, and none of these refusals shows a box.
            Assert.False(_transceiver.OpenCOMPort("D001", 2, 1, 0, 9, 9600, ref hRefused));
            Assert.False(_transceiver.OpenCOMPort("D001", 2, 3, 0, 8, 9600, ref hRefused));
            Assert.False(_transceiver.OpenCOMPort("D001", 2, 1, 0, 8, 0, ref hRefused));
            Assert.False(_transceiver.OpenCOMPort("D009", 2, 1, 0, 8, 9600, ref hRefused));
            Assert.Empty(_lstBoxTexts);
        }

        [Fact]
        public void ErrMsgBoxTakesItsTextFromTheErrorTable()
        {
            Login();
            // The box text is looked up by the error code: "00" for an unknown play handle and
            // "06" for an unknown device. A missing code falls back to "errorCode", and with
            // neither key the text is built from the code itself.
            DataTransceiver.DictStrTableServerErrCode = new Dictionary<string, string> { { "00", "call failed" }, { "06", "unknown device" } };
            _transceiver.StopRealPlay(12345);
            _transceiver.PTZControl("D009", 0, 1, 0, 0);
            DataTransceiver.DictStrTableServerErrCode = new Dictionary<string, string> { { "errorCode", "some error" } };
            _transceiver.PTZControl("D009", 0, 1, 0, 0);
            DataTransceiver.DictStrTableServerErrCode = new Dictionary<string, string>();
            _transceiver.PTZControl("D009", 0, 1, 0, 0);
            Assert.Equal(new[] { "call failed", "unknown device", "some error", "错误码：06" }, _lstBoxTexts);
        }
    }
}
