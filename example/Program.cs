/*
 * Logs in to the server named on the command line, prints every event and request data item the
 * transceiver raises, and asks for the device list. It then builds one LED text frame, which needs
 * no login and so is built even after a failed login. The exit code folds the login, the list
 * request and the frame into one value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Communicate.Example {
    /// <summary>
    /// A caller of the library: logs in, prints what the events deliver, asks for the device list,
    /// builds one LED text frame, then logs out and releases the native libraries.
    /// </summary>
    internal static class Program {
        private static int Main(string[] args)
        {
            // Exactly four arguments are needed. Any other count prints the usage and exits with 2
            // before any library call.
            if (args.Length != 4) {
                Console.WriteLine("usage: mono Communicate.Example.exe address port user password");
                return 2;
            }
            // Only the "errorCode" key is present, so every server error code misses the table and
            // falls back to that entry, as ErrMsgBoxTakesItsTextFromTheErrorTable shows. Each
            // error box therefore says the same text.
            DataTransceiver.DictStrTableServerErrCode = new Dictionary<string, string> { { "errorCode", "The call failed." } };
            var transceiver = new DataTransceiver(3000, false, 0, false, 0, 4096, 4096);
            transceiver.OnEventNotify += (hLogin, nNotifyType, nData, nReserved1, nReserved2, dwUserData1, dwUserData2) => {
                Console.WriteLine("event " + nNotifyType + ", data " + nData);
            };
            transceiver.OnRequestDataReceive += (nLoginHandle, sDeviceID, nChannelID, nOperateType, pDataBuffer, nBufferLenth, nReserved1, nReserved2, dwUserData1, dwUserData2) => {
                Console.WriteLine("item " + nOperateType + ": " + Marshal.PtrToStringAnsi(pDataBuffer, nBufferLenth));
            };

            int nUserType = 0;
            // nUserType is filled in by the login; with the test accounts an admin gets 1 and a
            // viewer 2.
            int nResult = transceiver.Connect2Server(args[0], int.Parse(args[1]), args[2], args[3], ref nUserType);
            Console.WriteLine("login answered " + nResult + ", user type " + nUserType);
            // The list is requested only after a successful login, and its answer then replaces
            // nResult.
            if (nResult == 0) {
                nResult = transceiver.RequestDeviceList();
            }

            const MVS_LEDProtocol_ProtocolType eProtocolType = MVS_LEDProtocol_ProtocolType.MVS_LEDProtocol_ProtocolType_KDR_HL201;
            int nMaxProtocolLength = 0, nMaxTextLength = 0;
            transceiver.LEDGetProtocolLenght(eProtocolType, ref nMaxProtocolLength, ref nMaxTextLength);
            // nTextLength must agree with pText, seven for "WELCOME"; the tests show that a length
            // longer than the text makes the package call fail.
            var data = new s_MVS_LEDProtocol_Data {
                nSize = Marshal.SizeOf(typeof(s_MVS_LEDProtocol_Data)),
                nAddress = 1,
                nProgramID = 1,
                nActionType = (int)MVS_LEDProtocol_ActionType.MVS_LEDProtocol_ActionType_Program_Make_Text,
                nEffectType = (int)s_MVS_LEDProtocol_LEDSGE.Move_Left,
                nSpeed = 2,
                nStay = 5,
                nTextLength = 7,
                pText = "WELCOME"
            };
            // The builder's capacity and nProtocolLength both start at the library's maximum frame
            // length, and the call sets nProtocolLength to the real frame length.
            var sbProtocol = new StringBuilder(nMaxProtocolLength);
            int nProtocolLength = nMaxProtocolLength;
            if (transceiver.LEDCreateDataPackage(eProtocolType, ref data, sbProtocol, ref nProtocolLength)) {
                Console.WriteLine("LED frame (" + nProtocolLength + " characters): " + sbProtocol);
            }
            else {
                nResult = -1;
            }

            transceiver.Disconnect();
            DataTransceiver.Release();
            // Exit code 0 needs the login, the list request and the frame all to succeed. A failed
            // frame forces nResult to -1.
            return nResult == 0 ? 0 : 1;
        }
    }
}
