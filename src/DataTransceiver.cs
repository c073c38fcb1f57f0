/*
 * Wraps two native libraries, a client business library and an LED protocol library, behind one
 * class. The constructor initializes both libraries and stores three callback delegates in fields.
 * Connect2Server registers those delegates and logs in, keeping the native login handle that most
 * later calls test and pass on. Many operation methods turn a native failure into a modal message
 * box whose text comes from a static error-code table that is filled from outside. Native
 * callbacks come back through private forwarders that raise the public events. The static Release
 * uninitializes both libraries and clears the LED flag that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Communicate {
    public class DataTransceiver {
        /// <summary>
        /// Signature the native library calls back with request data; Client_RequestDataProc has
        /// this shape and is registered in Connect2Server. The buffer arrives as a raw IntPtr plus
        /// a length, so the data must be read before the callback returns.
        /// </summary>
        public delegate void RequestDataProcEventHandler(int nLoginHandle, string sDeviceID, int nChannelID, int nOperateType, IntPtr pDataBuffer, int nBufferLenth, int nReserved1, int nReserved2, int dwUserData1, int dwUserData2);
        /// <summary>
        /// Callback shape for time-based record replay data, registered in Connect2Server through
        /// NV_Client_SetTimeRecordReplayDataCallBack. Unlike the request callback, the data buffer
        /// here is declared as a string, so the marshaler hands it over as text rather than as a
        /// pointer.
        /// </summary>
        public delegate void Client_TimeRecordReplayDataProc(int hLogin, int nOperateType, int nFrameType, string pDeviceID, int nChannelIndex, string pDataBuffer, int nBufferLenth, int nQueue, int nReserved1, int nReserved2, int dwUserData1, int dwUserData2);
        /// <summary>
        /// Callback shape for event notifications. Client_EventNotifyProc matches it and forwards
        /// every call to OnEventNotify unchanged.
        /// </summary>
        public delegate void EventNotifyProcEventHandler(int hLogin, int nNotifyType, int nData, int nReserved1, int nReserved2, int dwUserData1, int dwUserData2);
        /// <summary>
        /// Video data callback shape. It is used only as a parameter type of NV_Client_OpenVideo,
        /// and StartRealPlay passes null for it.
        /// </summary>
        public delegate void Client_VideoDataProc(int hLogin, string pDeviceID, int nChannelID, int nMediaType, IntPtr pDataBuffer, int nBufferLenth, int nReserved1, int nReserved2, int dwUserData1, int dwUserData2);

        /// <summary>
        /// Raised from Client_EventNotifyProc for each native event notification, but only after
        /// Connect2Server has registered the forwarder. With no subscriber the notification is
        /// dropped.
        /// </summary>
        public event EventNotifyProcEventHandler OnEventNotify;

        /// <summary>
        /// Raised from Client_RequestDataProc with the native arguments passed through unchanged,
        /// including the raw data pointer and its length.
        /// </summary>
        public event RequestDataProcEventHandler OnRequestDataReceive;

        /// <summary>
        /// Raised from Client_TimeRecordReplayProc for each replay data callback from the native
        /// side.
        /// </summary>
        public event Client_TimeRecordReplayDataProc OnTimeRecordReplayProc;

        /// <summary>
        /// Set-only. The reference is stored as given, so later changes to that dictionary show up
        /// in the next ErrMsgBox call. Keys are upper-case hex error codes plus an optional
        /// "errorCode" fallback entry, and ErrMsgBox calls ContainsKey on the dictionary directly,
        /// so it must not be set to null.
        /// </summary>
        public static Dictionary<string, string> DictStrTableServerErrCode
        {
            set { _DictStrTableServerErrCode = value; }
        }

        /// <summary>
        /// nTimeout is not used here. It is stored as the timeout for login, device list requests
        /// and video opening. The buffer sizes, receive-timeout switch and heartbeat settings go
        /// only to the native initialization.
        /// </summary>
        public DataTransceiver(int nTimeout, bool bReceivedTimeoutControl, int receivedTimeout, bool bSendHeartBeat, int heartBeatInterval, int nRecvBufLen, int nSendBufLen)
        {
            // The argument order matches the native declaration, send buffer length before receive
            // buffer length, which is the reverse of this constructor's own parameter order.
            NV_Client_InitializeEx(nSendBufLen, nRecvBufLen, bReceivedTimeoutControl, receivedTimeout, bSendHeartBeat, heartBeatInterval);
            // The LED library is initialized for one fixed protocol type, and Release
            // uninitializes that same type. The return code is not checked: the static flag is set
            // to true whatever the native result.
            MVS_LEDProtocol_Initialize(MVS_LEDProtocol_ProtocolType.MVS_LEDProtocol_ProtocolType_KDR_HL201, IntPtr.Zero);
            _hadInitLEDDll = true;
            _nRequestTimeout = nTimeout;
            // The method groups are stored in fields so the delegates stay reachable while this
            // object lives. A delegate that native code keeps as a function pointer must not be
            // collected, or a later callback would jump into freed memory.
            _fpRequestDataHandler = Client_RequestDataProc;
            _fpEventNotify = Client_EventNotifyProc;
            _fpTimeRecordReplayProc = Client_TimeRecordReplayProc;
        }

        /// <summary>
        /// Returns 0 on success or the native error code. If this instance is already connected, it
        /// returns 0 without calling anything, so a second call does not log in twice.
        /// </summary>
        public int Connect2Server(string sServerIP, int nServerPort, string sUserName, string sPwd, ref int nUserType)
        {
            var hr = 0;
            // Guarded by _bConnected rather than by the handle, so an instance that was logged out
            // through Disconnect or Logout can connect again.
            if (!_bConnected) {
                int nUserLocal = 0;
                int nDwUserData = 0;
                // The callbacks are registered before each login attempt, with both user-data
                // values 0, so the dwUserData arguments of every forwarded callback start out as
                // 0.
                NV_Client_SetRequestDataCallBack(nUserLocal, nDwUserData, _fpRequestDataHandler);
                NV_Client_SetEventNotifyProcCallBack(nUserLocal, nDwUserData, _fpEventNotify);
                NV_Client_SetTimeRecordReplayDataCallBack(nUserLocal, nDwUserData, _fpTimeRecordReplayProc);
                // The port is narrowed to short without a check. A port above 32767 keeps its 16
                // bits but goes out as a negative number: 40000 becomes -25536. On return the
                // native login handle has been written into _nClientDllHandler through ref, and
                // nUserType is also filled through ref.
                hr = NV_Client_Login(sServerIP, (short)nServerPort, sUserName, sPwd, ref _nClientDllHandler, _nRequestTimeout, ref nUserType);
                // Only a zero result marks the instance as connected. On any other value
                // _bConnected stays false and the native code is returned to the caller.
                if (hr == 0) {
                    _bConnected = true;
                }
            }

            return hr;
        }

        /// <summary>
        /// Does nothing unless there is both a positive handle and a successful connect. The handle
        /// is reset to 0, which makes every handle-guarded method fail until the next
        /// Connect2Server.
        /// </summary>
        public void Disconnect()
        {
            if (_nClientDllHandler > 0 && _bConnected) {
                DataTransceiver.NV_Client_LogOut(_nClientDllHandler);
                _bConnected = false;
                _nClientDllHandler = 0;
            }
        }

        public bool bIsSupportDDraw()
        {
            return true;
        }

        /// <summary>
        /// Returns -1 without a native call when there is no positive handle or no connection.
        /// Otherwise it returns the native result, obtained with the stored request timeout.
        /// </summary>
        public int RequestDeviceList()
        {
            var result = -1;
            if (_nClientDllHandler > 0 && _bConnected) {
                result = DataTransceiver.NV_Client_Request_DeviceList(_nClientDllHandler, _nRequestTimeout);
            }
            return result;
        }

        /// <summary>
        /// Returns the native video handle that the other play methods take: StopRealPlay,
        /// SetPlayerStretch, OpenSound, CloseSound, StartRecord, StopRecord and CapturePicture. The
        /// result is 0 when the guard fails, because nPlayHandle starts at 0.
        /// </summary>
        public int StartRealPlay(string sDeviceID, int nChannelID, IntPtr hWnd)
        {
            var nPlayHandle = 0;
            // Rejects a null or empty device ID and negative channels. Channel 0 is allowed.
            if (_nClientDllHandler > 0 && !string.IsNullOrEmpty(sDeviceID) && nChannelID > -1) {
                // The media type is fixed at 1 and narrowed to a byte for the native call.
                int nMediaType = 1;
                // No video data callback is passed, so only hWnd is given to the native side for
                // display.
                int retVal = DataTransceiver.NV_Client_OpenVideo(sDeviceID, nChannelID, (byte)nMediaType, hWnd, _nRequestTimeout, _nClientDllHandler, ref nPlayHandle, null, 0, 0);
                // On a nonzero code the error box is shown, but nPlayHandle is still returned as
                // the native call left it.
                if (retVal != 0) {
                    DataTransceiver.ErrMsgBox("NV_Client_OpenVideo", retVal);
                }
            }
            return nPlayHandle;
        }

        public void StopRealPlay(int nPlayHandle)
        {
            // The && short-circuits: with no positive handle, the native close is never called and
            // no box appears. A false return shows the box with code 0, which ErrMsgBox formats as
            // "00".
            if (_nClientDllHandler > 0 && !DataTransceiver.NV_Client_CloseVideo(nPlayHandle)) {
                DataTransceiver.ErrMsgBox("NV_Client_CloseVideo", 0);
            }
        }

        public void SetPlayerStretch(int nPlayHandle, bool bStretch)
        {
            if (_nClientDllHandler > 0 && !DataTransceiver.NV_Client_SetDrawWindowMode(nPlayHandle, bStretch)) {
                DataTransceiver.ErrMsgBox("NV_Client_SetDrawWindowMode", 0);
            }
        }

        /// <summary>
        /// Uses the same pattern as StopRealPlay. These methods take the play handle, yet still
        /// require a positive login handle before calling native code.
        /// </summary>
        public void OpenSound(int nPlayHandle)
        {
            if (_nClientDllHandler > 0 && !DataTransceiver.NV_Client_OpenStreamingSound(nPlayHandle)) {
                DataTransceiver.ErrMsgBox("NV_Client_OpenStreamingSound", 0);
            }
        }

        public void CloseSound(int nPlayHandle)
        {
            if (_nClientDllHandler > 0 && !DataTransceiver.NV_Client_ClsoeStreamingSound(nPlayHandle)) {
                DataTransceiver.ErrMsgBox("NV_Client_ClsoeStreamingSound", 0);
            }
        }

        /// <summary>
        /// The SubscribeBFrame native call is made with the login handle and the device ID.
        /// bSubscribe selects subscribing or unsubscribing.
        /// </summary>
        public void SubscribeGPS(string sDeviceID, bool bSubscribe)
        {
            if (_nClientDllHandler > 0 && !DataTransceiver.NV_Client_SubscribeBFrame(_nClientDllHandler, sDeviceID, bSubscribe)) {
                DataTransceiver.ErrMsgBox("NV_Client_SubscribeBFrame", 0);
            }
        }

        public void SubscribeAlarm(string sDeviceID, bool bSubscribe)
        {
            if (_nClientDllHandler > 0 && !DataTransceiver.NV_Client_SubscribeAFrame(_nClientDllHandler, sDeviceID, bSubscribe)) {
                DataTransceiver.ErrMsgBox("NV_Client_SubscribeAFrame", 0);
            }
        }

        /// <summary>
        /// Returns true only when the native call succeeds. The native side writes the query task
        /// ID into nQueryTaskId, and CancelFindVedioFile takes that ID. With no positive handle it
        /// returns false without a box.
        /// </summary>
        public bool FindVideoFile(string pDeviceID, string pStartTime, string pEndTime, string pstrChannelList, int nType, bool bIsServer, ref int nQueryTaskId)
        {
            if (_nClientDllHandler > 0) {
                if (DataTransceiver.NV_Client_FindRemoteFile(_nClientDllHandler, pDeviceID, pStartTime, pEndTime, pstrChannelList, nType, bIsServer, ref nQueryTaskId)) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_FindRemoteFile", 0);
            }
            return false;
        }

        /// <summary>
        /// nFileSize is not passed to the native call. nTaskID receives the download task that
        /// CancelDownloadRemoteFile takes.
        /// </summary>
        public bool DownloadRemoteFile(string pDeviceID, int nFileSize, string pSavePath, string pFileName, int nPosition, ref int nTaskID, bool bIsServer)
        {
            if (_nClientDllHandler > 0) {
                // The native argument order differs from this method's: the file name comes before
                // the position and the save path.
                int retVal = DataTransceiver.NV_Client_DownloadRemoteFile(_nClientDllHandler, pDeviceID, pFileName, nPosition, pSavePath, ref nTaskID, bIsServer);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_DownloadRemoteFile", retVal);
            }
            return false;
        }

        /// <summary>
        /// Uses the int-code pattern: 0 means success, and any other code is shown through
        /// ErrMsgBox so the table can map it to text.
        /// </summary>
        public bool CancelDownloadRemoteFile(int nTaskID)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_CancelDownloadRemoteFile(_nClientDllHandler, nTaskID);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_CancelDownloadRemoteFile", retVal);
            }
            return false;
        }

        /// <summary>
        /// pstrDeviceIDList is passed as one string, so the device list format is whatever the
        /// native side expects.
        /// </summary>
        public bool StartAudioBroadcast(string pstrDeviceIDList)
        {
            if (_nClientDllHandler > 0) {
                if (DataTransceiver.NV_Client_StartAudioBroadcast(_nClientDllHandler, pstrDeviceIDList))
                    return true;
                DataTransceiver.ErrMsgBox("NV_Client_StartAudioBroadcast", 0);
            }
            return false;
        }

        public bool StopAudioBroadcast(string pstrDeviceIDList)
        {
            if (_nClientDllHandler > 0) {
                if (DataTransceiver.NV_Client_StopAudioBroadcast(_nClientDllHandler, pstrDeviceIDList)) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_StopAudioBroadcast", 0);
            }
            return false;
        }

        public bool StartAudioTalk(string pDeviceID, bool bTalk)
        {
            if (_nClientDllHandler > 0) {
                if (DataTransceiver.NV_Client_AudioTalk(_nClientDllHandler, pDeviceID, bTalk)) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_AudioTalk", 0);
            }
            return false;
        }

        /// <summary>
        /// The SQL text is passed to the native side as given. Success is only a zero return; any
        /// other code is shown and false is returned.
        /// </summary>
        public bool OperationDB(string pSql, byte resver1)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_OperationDatabaseByCallBack(_nClientDllHandler, pSql, resver1);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_OperationDatabaseByCallBack", retVal);
            }
            return false;
        }

        /// <summary>
        /// On success the native side fills nFlowRate, a 64-bit unsigned value passed through ref.
        /// On failure it keeps whatever the caller passed in.
        /// </summary>
        public bool GetFlowRate(ref ulong nFlowRate)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_GetFlowRateCounter(_nClientDllHandler, ref nFlowRate);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_GetFlowRateCounter", retVal);
            }
            return false;
        }

        /// <summary>
        /// The GPS track search follows the video file search but has no channel list or server
        /// flag. nQueryTaskId feeds CancelFindGPSFile.
        /// </summary>
        public bool FindGpsTrackFile(string pDeviceID, string pStartTime, string pEndTime, int nType, ref int nQueryTaskId)
        {
            if (_nClientDllHandler > 0) {
                if (DataTransceiver.NV_Client_FindGpsTrackFile(_nClientDllHandler, pDeviceID, pStartTime, pEndTime, nType, ref nQueryTaskId)) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_FindGpsTrackFile", 0);
            }
            return false;
        }

        public bool DownloadGpsTrackFile(string pDeviceID, string pFileName, int nPosition, string pStoreFileName, ref int nTaskID)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_DownloadGpsTrackFile(_nClientDllHandler, pDeviceID, pFileName, nPosition, pStoreFileName, ref nTaskID);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_DownloadGpsTrackFile", retVal);
            }
            return false;
        }

        public bool CancelDownloadGpsTrackFile(int nTaskID)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_CancelDownloadGpsTrackFile(_nClientDllHandler, nTaskID);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_CancelDownloadGpsTrackFile", retVal);
            }
            return false;
        }

        /// <summary>
        /// nPTZCommand and the two reserved values are passed through unchanged. The command codes
        /// are defined by the native library.
        /// </summary>
        public bool PTZControl(string pDeviceID, int nChannel, int nPTZCommand, int nResver1, int nResver2)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_PTZControl(_nClientDllHandler, pDeviceID, nChannel, nPTZCommand, nResver1, nResver2);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_PTZControl", retVal);
            }
            return false;
        }

        /// <summary>
        /// Uses the task ID that FindVideoFile received. A false native result shows the box with
        /// code 0.
        /// </summary>
        public bool CancelFindVedioFile(int nQueryTaskId)
        {
            if (_nClientDllHandler > 0) {
                if (NV_Client_CancelFindRemoteFile(_nClientDllHandler, nQueryTaskId))
                    return true;
                DataTransceiver.ErrMsgBox("NV_Client_CancelFindRemoteFile", 0);
            }
            return false;
        }

        public bool CancelFindGPSFile(int nQueryTaskId)
        {
            if (_nClientDllHandler > 0) {
                if (DataTransceiver.NV_Client_CancelFindGpsTrackFile(_nClientDllHandler, nQueryTaskId)) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_CancelFindGpsTrackFile", 0);
            }
            return false;
        }

        /// <summary>
        /// The native side writes nTaskID, which TimeRecordStopReplay and CloseTimeRecordReplay
        /// take. Replay data then arrives through OnTimeRecordReplayProc, since Connect2Server
        /// registered that callback.
        /// </summary>
        public bool TimeRecordReplay(string pDeviceID, int nChannelIndex, string pStartTime, string pEndTime, int nStartTimestamp, int nRecordType, bool bIFrame, bool bCenter, ref int nTaskID, int dwTimeout, IntPtr hPlayWnd)
        {
            if (_nClientDllHandler > 0) {
                int retVal = NV_Client_TimeRecordReplay(_nClientDllHandler, pDeviceID, nChannelIndex, pStartTime, pEndTime, nStartTimestamp, nRecordType, bIFrame, bCenter, ref nTaskID, dwTimeout, hPlayWnd);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_TimeRecordReplay", retVal);
            }
            return false;
        }

        public bool TimeRecordStopReplay(int nTaskID)
        {
            if (_nClientDllHandler > 0) {
                // The stop flag is always passed as true, so this method cannot send a false value
                // for it.
                int retVal = DataTransceiver.NV_Client_TimeRecordStopReplay(_nClientDllHandler, nTaskID, true);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_TimeRecordStopReplay", retVal);
            }
            return false;
        }

        /// <summary>
        /// Uses the same task ID as TimeRecordStopReplay, but calls the separate close entry point.
        /// </summary>
        public bool CloseTimeRecordReplay(int nTaskID)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_CloseTimeRecordReplay(_nClientDllHandler, nTaskID);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_CloseTimeRecordReplay", retVal);
            }
            return false;
        }

        /// <summary>
        /// Like TimeRecordReplay, but it takes a store file name instead of a window and has no
        /// start timestamp. TimeRecordStopDownload cancels it by nTaskID.
        /// </summary>
        public bool TimeRecordDownload(string pDeviceID, int nChannelIndex, string pStartTime, string pEndTime, int nRecordType, bool bIFrame, bool bCenter, ref int nTaskID, int dwTimeout, string pStoreFileName)
        {
            if (_nClientDllHandler > 0) {
                int retVal = NV_Client_TimeRecordDownload(_nClientDllHandler, pDeviceID, nChannelIndex, pStartTime, pEndTime, nRecordType, bIFrame, bCenter, ref nTaskID, dwTimeout, pStoreFileName);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_TimeRecordDownload", retVal);
            }
            return false;
        }

        public bool TimeRecordStopDownload(int nTaskID)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_CancelTimeRecordDownload(_nClientDllHandler, nTaskID);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_CancelTimeRecordDownload", retVal);
            }
            return false;
        }

        /// <summary>
        /// Calls the native DevicePowerControl entry point. On failure, the box is shown with the
        /// name string and the native code.
        /// </summary>
        public bool DeviceIOControl(string pDeviceID, int nOutputControlType)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_DevicePowerControl(_nClientDllHandler, pDeviceID, nOutputControlType);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_DeviceOutputControl", retVal);
            }
            return false;
        }

        /// <summary>
        /// nContextLength is passed separately from the string, so its value must agree with what
        /// the native side expects for pContextData.
        /// </summary>
        public bool DispatchText(string pDeviceID, int nMode, int nScreen_x, int nScreen_y, int stayTime, string pContextData, int nContextLength)
        {
            if (_nClientDllHandler > 0) {
                int retVal = NV_Client_DispatchText(_nClientDllHandler, pDeviceID, nMode, nScreen_x, nScreen_y, stayTime, pContextData, nContextLength);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_DispatchText", retVal);
            }
            return false;
        }

        /// <summary>
        /// The three COM port methods show no message box: a failure just returns false.
        /// hTransparent receives the port handle that SendDataToCOMPort and CloseCOMPort take.
        /// </summary>
        public bool OpenCOMPort(string pDeviceID, int nCommonPort, int nStopBit, int nCheckBit, int nDataBit, int dwBuand, ref int hTransparent)
        {
            if (_nClientDllHandler > 0) {
                int retVal = NV_Client_OpenCommonPort_Transparent(_nClientDllHandler, pDeviceID, nCommonPort, nStopBit, nCheckBit, nDataBit, dwBuand, ref hTransparent);
                if (retVal == 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The StringBuilder is marshaled as a character buffer. nLength is passed as given and is
        /// not checked against the buffer.
        /// </summary>
        public bool SendDataToCOMPort(int hTransparent, StringBuilder pBuffer, int nLength)
        {
            if (_nClientDllHandler > 0) {
                int retVal = NV_Client_SendData2CommonPort_Transparent(_nClientDllHandler, hTransparent, pBuffer, nLength);
                if (retVal == 0) {
                    return true;
                }
            }
            return false;
        }

        public bool CloseCOMPort(int hTransparent)
        {
            if (_nClientDllHandler > 0) {
                int retVal = NV_Client_CloseCommonPort_Transparent(_nClientDllHandler, hTransparent);
                if (retVal == 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The code is formatted as hexadecimal, and even a longer value is kept whole: 10 gives
        /// "0A", 300 gives "12C" and -1 gives "FFFFFFFF". Callers whose native function returns a
        /// bool pass 0, which looks up "00". funName is not part of the message.
        /// </summary>
        private static void ErrMsgBox(string funName, int errcode)
        {
            var sErrCode = errcode.ToString("X2"); //大写字母，不足两位的补0
            // The lookup order is the exact hex key first, then a shared "errorCode" entry for
            // every unknown code, and last the raw hex code with a fixed prefix.
            if (DataTransceiver._DictStrTableServerErrCode.ContainsKey(sErrCode)) {
                sErrCode = DataTransceiver._DictStrTableServerErrCode[sErrCode];
            }
            else if (DataTransceiver._DictStrTableServerErrCode.ContainsKey("errorCode")) {
                sErrCode = DataTransceiver._DictStrTableServerErrCode["errorCode"];
            }
            else {
                sErrCode = "错误码：" + sErrCode;
            }
            // MessageBox.Show is modal. The calling thread waits here until the user closes the
            // box, and then the caller returns false or the play handle.
            System.Windows.Forms.MessageBox.Show(sErrCode, " ", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Forwards only when someone has subscribed; otherwise the data is ignored. The arguments
        /// pass through unchanged, so subscribers get the raw pointer, which is only meaningful
        /// during this call.
        /// </summary>
        private void Client_RequestDataProc(int nLoginHandle, string sDeviceID, int nChannelID, int nOperateType, IntPtr pDataBuffer, int nBufferLenth, int nReserved1, int nReserved2, int dwUserData1, int dwUserData2)
        {
            if (this.OnRequestDataReceive != null) {
                this.OnRequestDataReceive(nLoginHandle, sDeviceID, nChannelID, nOperateType, pDataBuffer, nBufferLenth, nReserved1, nReserved2, dwUserData1, dwUserData2);
            }
        }

        /// <summary>
        /// Forwards event notifications the same way: the arguments are passed through unchanged,
        /// and without a subscriber the call does nothing.
        /// </summary>
        private void Client_EventNotifyProc(int hLogin, int nNotifyType, int nData, int nReserved1, int nReserved2, int dwUserData1, int dwUserData2)
        {
            if (this.OnEventNotify != null) {
                this.OnEventNotify(hLogin, nNotifyType, nData, nReserved1, nReserved2, dwUserData1, dwUserData2);
            }
        }

        /// <summary>
        /// Forwards replay data to OnTimeRecordReplayProc with all twelve arguments in the same
        /// order.
        /// </summary>
        private void Client_TimeRecordReplayProc(int hLogin, int nOperateType, int nFrameType, string pDeviceID, int nChannelIndex, string pDataBuffer, int nBufferLenth, int nQueue, int nReserved1, int nReserved2, int dwUserData1, int dwUserData2)
        {
            if (this.OnTimeRecordReplayProc != null) {
                this.OnTimeRecordReplayProc(hLogin, nOperateType, nFrameType, pDeviceID, nChannelIndex, pDataBuffer, nBufferLenth, nQueue, nReserved1, nReserved2, dwUserData1, dwUserData2);
            }
        }

        /// <summary>
        /// Like Disconnect, clears both the handle and _bConnected, so Connect2Server can log in
        /// again.
        /// </summary>
        public void Logout()
        {
            // Unlike Disconnect, this method needs only a positive handle, so it also logs out a
            // handle that exists while _bConnected is false.
            if (_nClientDllHandler > 0) {
                DataTransceiver.NV_Client_LogOut(_nClientDllHandler);
                _nClientDllHandler = 0;
                _bConnected = false;
            }
        }

        /// <summary>
        /// Uses a play handle from StartRealPlay. Unlike CapturePicture, it does not create the
        /// target folder.
        /// </summary>
        public bool StartRecord(string sFileName, int nPlayHandle)
        {
            if (_nClientDllHandler > 0) {
                if (NV_Client_StartRecord(nPlayHandle, sFileName))
                    return true;
                DataTransceiver.ErrMsgBox("NV_Client_StartRecord", 0);
            }
            return false;
        }

        public bool CapturePicture(string sFileName, int nPlayHandle)
        {
            if (_nClientDllHandler > 0) {
                // The target folder is created first because the native capture writes the file
                // itself; a bare file name has no folder to create.
                string path = Path.GetDirectoryName(sFileName);
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }

                // A false native result shows the box with code 0, and the method returns false.
                if (NV_Client_LocalCaptureImage(nPlayHandle, sFileName))
                    return true;
                DataTransceiver.ErrMsgBox("NV_Client_LocalCaptureImage", 0);
            }
            return false;
        }

        /// <summary>
        /// Takes the play handle that StartRecord used. With no positive login handle it does
        /// nothing.
        /// </summary>
        public void StopRecord(int nPlayHandle)
        {
            if (_nClientDllHandler > 0 && !NV_Client_StopRecord(nPlayHandle)) {
                DataTransceiver.ErrMsgBox("NV_Client_StopRecord", 0);
            }
        }

        /// <summary>
        /// The native bool result is the only feedback; on false a box with code 0 appears.
        /// </summary>
        public void GetLastOfflinePosition(string sDeviceID)
        {
            if (_nClientDllHandler > 0 && !NV_Client_GetLastOffLinePosition(_nClientDllHandler, sDeviceID)) {
                DataTransceiver.ErrMsgBox("NV_Client_GetLastOffLinePosition", 0);
            }
        }

        /// <summary>
        /// Static and independent of any login, this uninitializes both libraries. Afterward the
        /// LED methods of every instance return false or -1 without native calls, until a new
        /// instance runs the constructor again.
        /// </summary>
        public static void Release()
        {
            NV_Client_Uninitialize();
            MVS_LEDProtocol_Uninitialize(MVS_LEDProtocol_ProtocolType.MVS_LEDProtocol_ProtocolType_KDR_HL201);
            _hadInitLEDDll = false;
        }

        /// <summary>
        /// The native bool result is discarded, so a failure is not visible to the caller.
        /// </summary>
        public static void SetProtocal(int nProtocal)
        {
            DataTransceiver.NV_Client_SetProtocolType(nProtocal);
        }

        /// <summary>
        /// Shows no message box: the native bool result is returned directly. nTaskId is 64-bit
        /// here, unlike the int task IDs used by most other methods.
        /// </summary>
        public bool ImageRemoteCapture(string pDeviceID, int nChannelIndex, string pFileName, int nDrawQuality, int nResolution, ref long nTaskId)
        {
            if (_nClientDllHandler > 0) {
                // The folder is prepared the same way as in CapturePicture. For example,
                // "D:\pics\a.jpg" creates "D:\pics" and any missing parents, while a bare "a.jpg"
                // gives an empty path and skips creation.
                var path = Path.GetDirectoryName(pFileName);
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }

                return DataTransceiver.NV_Client_RemoteCaptureImage(_nClientDllHandler, pDeviceID, nChannelIndex, pFileName, nDrawQuality, nResolution, ref nTaskId);
            }
            return false;
        }

        public bool ImageFindRemoteFile(string pDeviceID, string pStartTime, string pEndTime, string pstrChannelList, ref long nQueryTaskId)
        {
            // The && short-circuits, so with no positive handle it returns false without a native
            // call and without a box.
            return _nClientDllHandler > 0 && DataTransceiver.NV_Client_FindRemoteImageFile(_nClientDllHandler, pDeviceID, pStartTime, pEndTime, pstrChannelList, ref nQueryTaskId);
        }

        public bool ImageCancelFindRemoteFile(long nQueryTaskId)
        {
            return _nClientDllHandler > 0 && DataTransceiver.NV_Client_CancelFindRemoteImageFile(_nClientDllHandler, nQueryTaskId);
        }

        /// <summary>
        /// Returns the native code as is, with 0 taken as success, like the other int-returning
        /// calls. -1 means the login guard failed and nothing was called.
        /// </summary>
        public int ImageDownloadRemoteFile(string pDeviceID, string pFileName, int nPosition, string pStoreFileName, ref int nTaskID)
        {
            if (_nClientDllHandler > 0) {
                return DataTransceiver.NV_Client_DownloadRemoteImageFile(_nClientDllHandler, pDeviceID, pFileName, nPosition, pStoreFileName, ref nTaskID);
            }
            return -1;
        }

        public int ImageCancelDownloadRemoteFile(int nTaskID)
        {
            if (_nClientDllHandler > 0) {
                return DataTransceiver.NV_Client_CancelDownloadRemoteImageFile(_nClientDllHandler, nTaskID);
            }
            return -1;
        }

        /// <summary>
        /// Starts recording on the device for the given channel and record type. StopDevRecord
        /// takes the same three values.
        /// </summary>
        public bool StartDevRecord(string devID, int CH, int recordType)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_StartDeviceRecord(_nClientDllHandler, devID, CH, recordType);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_StartDeviceRecord", retVal);
            }
            return false;
        }

        public bool StopDevRecord(string devID, int CH, int recordType)
        {
            if (_nClientDllHandler > 0) {
                int retVal = DataTransceiver.NV_Client_StopDeviceRecord(_nClientDllHandler, devID, CH, recordType);
                if (retVal == 0) {
                    return true;
                }
                DataTransceiver.ErrMsgBox("NV_Client_StopDeviceRecord", retVal);
            }
            return false;
        }

        /// <summary>
        /// True only when the LED library flag is set and the native call returns 0. The two
        /// maximum lengths are written through ref.
        /// </summary>
        public bool LEDGetProtocolLenght(MVS_LEDProtocol_ProtocolType eProtocolType, ref int nMaxProtocolLength, ref int nMaxTextLength)
        {
            return DataTransceiver._hadInitLEDDll &&
                   DataTransceiver.MVS_LEDProtocol_MaxLength(eProtocolType, ref nMaxProtocolLength, ref nMaxTextLength) == 0;
        }

        /// <summary>
        /// The StringBuilder's capacity is the buffer the native side writes into, so it must be
        /// sized before the call. nProtocolLength is ref so the native side can update it.
        /// </summary>
        public bool LEDCreateDataPackage(MVS_LEDProtocol_ProtocolType eProtocolType,  ref s_MVS_LEDProtocol_Data pOperate,  StringBuilder pProtocol, ref int nProtocolLength)
        {
            return DataTransceiver._hadInitLEDDll &&
                   DataTransceiver.MVS_LEDProtocol_GetProtocol(eProtocolType, ref pOperate, pProtocol, ref nProtocolLength) == 0;
        }

        /// <summary>
        /// Returns -1 when the LED library flag is clear; otherwise it returns the native result
        /// code.
        /// </summary>
        public int LEDCheckAnswer(MVS_LEDProtocol_ProtocolType eProtocolType, IntPtr pRequireProtocol, int nRequireProtocolLength, byte[] pAnswerProtocol, int nAnswerPorotoclLength)
        {
            return DataTransceiver._hadInitLEDDll ? DataTransceiver.MVS_LEDProtocol_CheckAnswer(eProtocolType, IntPtr.Zero, 0, pAnswerProtocol, nAnswerPorotoclLength) : -1;
        }

        /// <summary>
        /// These declarations set no CharSet or calling convention, so strings go out in ANSI
        /// code-page encoding, bool values as 4-byte Win32 BOOL, and calls use the platform default
        /// convention. The callback delegates use the same defaults.
        /// </summary>
        [DllImport("MVS_Client_Business.dll", EntryPoint="NV_Client_Initialize")]
        private static extern int NV_Client_Initialize();

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_InitializeEx")]
        private static extern int NV_Client_InitializeEx( int nSendBufLen, int nRecvBufLen, bool bReceivedTimeoutControl, int nReceivedTimeOutMilliSecond, bool bSendHeartBeat, int nHeartBeatInterval);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_Uninitialize")]
        private static extern int NV_Client_Uninitialize();

        /// <summary>
        /// hLogin receives the login handle that Connect2Server stores, and nPort is a 16-bit
        /// value.
        /// </summary>
        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_Login")]
        private static extern int NV_Client_Login(string sUrl, Int16 nPort, string sUserName, string sPassWord, ref int hLogin, int nTimeOut, ref int nUserType);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_LogOut")]
        private static extern int NV_Client_LogOut(int hLogin);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_GetLastOffLinePosition")]
        private static extern bool NV_Client_GetLastOffLinePosition(int hLogin, string sDeviceID);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_Request_DeviceList")]
        private static extern int NV_Client_Request_DeviceList(int hLogin, int nTimeOut);

        /// <summary>
        /// The native side keeps fnProc after this call, which is why the delegate passed in comes
        /// from a field and not from a temporary.
        /// </summary>
        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_SetRequestDataCallBack")]
        private static extern void NV_Client_SetRequestDataCallBack(int dwUserData1, int dwUserData2, RequestDataProcEventHandler fnProc);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_SetEventNotifyProcCallBack")]
        private static extern void NV_Client_SetEventNotifyProcCallBack(int dwUserData1, int dwUserData2, EventNotifyProcEventHandler fnProc);

        /// <summary>
        /// hVideoLogin receives the play handle. fnproc may be null, as StartRealPlay passes it.
        /// </summary>
        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_OpenVideo")]
        private static extern int NV_Client_OpenVideo(string sDeviceID, int nChnl, byte bMediaType, IntPtr hPlayWnd, int nTimeOut, int hLogin, ref int hVideoLogin, Client_VideoDataProc fnproc, int dwUserData1, int dwUserData2);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_CloseVideo")]
        private static extern bool NV_Client_CloseVideo(int hVideoLogin);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_SubscribeBFrame")]
        private static extern bool NV_Client_SubscribeBFrame(int hLogin, string sDeviceID, bool bSubscribeBF);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_FindRemoteFile")]
        private static extern bool NV_Client_FindRemoteFile(int hLogin, string pDeviceID, string pStartTime, string pEndTime, string pstrChannelList, int nType, bool bIsServer, ref int nQueryTaskId);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_DownloadRemoteFile")]
        private static extern int NV_Client_DownloadRemoteFile(int hLogin, string pDeviceID, string pFileName, int nPosition, string pStoreFileName, ref int nTaskID, bool bIsServer);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_CancelDownloadRemoteFile")]
        private static extern int NV_Client_CancelDownloadRemoteFile(int hLogin, int nTaskID);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_SetProtocolType")]
        private static extern bool NV_Client_SetProtocolType(int nProtocolType);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_SubscribeAFrame")]
        private static extern bool NV_Client_SubscribeAFrame(int hLogin, string sDeviceID, bool bSubscribeAF);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_StartRecord")]
        private static extern bool NV_Client_StartRecord(int hVideoLogin, string pFileName);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_StopRecord")]
        private static extern bool NV_Client_StopRecord(int hVideoLogin);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_LocalCaptureImage")]
        private static extern bool NV_Client_LocalCaptureImage(int hVideoLogin, string pFileName);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_OpenStreamingSound")]
        private static extern bool NV_Client_OpenStreamingSound(int hVideoLogin);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_ClsoeStreamingSound")]
        private static extern bool NV_Client_ClsoeStreamingSound(int hVideoLogin);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_StartAudioBroadcast")]
        private static extern bool NV_Client_StartAudioBroadcast(int hVideoLogin, string pstrDeviceIDList);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_StopAudioBroadcast")]
        private static extern bool NV_Client_StopAudioBroadcast(int hVideoLogin, string pstrDeviceIDList);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_AudioTalk")]
        private static extern bool NV_Client_AudioTalk(int hLogin, string pDeviceID, bool bTalk);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_OperationDatabaseByCallBack")]
        private static extern int NV_Client_OperationDatabaseByCallBack(int hLogin, string pSql, byte resver1);

        /// <summary>
        /// The ref ulong is marshaled as a pointer to an 8-byte unsigned value.
        /// </summary>
        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_GetFlowRateCounter")]
        private static extern int NV_Client_GetFlowRateCounter(int hLogin, ref ulong nFlowRate);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_FindGpsTrackFile")]
        private static extern bool NV_Client_FindGpsTrackFile(int hLogin, string pDeviceID, string pStartTime, string pEndTime, int nType, ref int nQueryTaskId);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_DownloadGpsTrackFile")]
        private static extern int NV_Client_DownloadGpsTrackFile(int hLogin, string pDeviceID, string pFileName, int nPosition, string pStoreFileName, ref int nTaskID);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_CancelDownloadGpsTrackFile")]
        private static extern int NV_Client_CancelDownloadGpsTrackFile(int hLogin, int nTaskID);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_PTZControl")]
        private static extern int NV_Client_PTZControl(int hLogin, string pDeviceID, int nChannel, int nPTZCommand, int resver1, int resver2);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_SetDrawWindowMode")]
        private static extern bool NV_Client_SetDrawWindowMode(int hVideoLogin, bool bDrawMode);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_CancelFindRemoteFile")]
        private static extern bool NV_Client_CancelFindRemoteFile(int hLogin, int nQueryTaskId);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_CancelFindGpsTrackFile")]
        private static extern bool NV_Client_CancelFindGpsTrackFile(int hLogin, int nQueryTaskId);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_TimeRecordReplay")]
        private static extern int NV_Client_TimeRecordReplay(int hLogin, string pDeviceID, int nChannelIndex, string pStartTime, string pEndTime, int nStartTimestamp, int nRecordType, bool bIFrame, bool bCenter, ref int nTaskID, int dwTimeout, IntPtr hPlayWnd);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_TimeRecordStopReplay")]
        private static extern int NV_Client_TimeRecordStopReplay(int hLogin, int nTaskID, bool bStop);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_CloseTimeRecordReplay")]
        private static extern int NV_Client_CloseTimeRecordReplay(int hLogin, int nTaskID);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_SetTimeRecordReplayDataCallBack")]
        private static extern void NV_Client_SetTimeRecordReplayDataCallBack(int dwUserData1, int dwUserData2, Client_TimeRecordReplayDataProc fnProc);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_LoginIsValid")]
        private static extern int NV_Client_LoginIsValid(int hLogin);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_TimeRecordDownload")]
        private static extern int NV_Client_TimeRecordDownload(int hLogin, string pDeviceID, int nChannelIndex, string pStartTime, string pEndTime, int nRecordType, bool bIFrame, bool bCenter, ref int nTaskID, int dwTimeout, string pStoreFileName);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_CancelTimeRecordDownload")]
        private static extern int NV_Client_CancelTimeRecordDownload(int hLogin, int nTaskID);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_DevicePowerControl")]
        private static extern int NV_Client_DevicePowerControl(int hLogin, string pDeviceID, int nOutputControlType);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_DispatchText")]
        private static extern int NV_Client_DispatchText(int hLogin, string pDeviceID, int nMode, int nScreen_x, int nScreen_y, int stayTime, string pContextData, int nContextLength);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_OpenCommonPort_Transparent")]
        private static extern int NV_Client_OpenCommonPort_Transparent(int hLogin, string pDeviceID, int nCommonPort, int nStopBit, int nCheckBit, int nDataBit, int dwBuand, ref int hTransparent);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_CloseCommonPort_Transparent")]
        private static extern int NV_Client_CloseCommonPort_Transparent(int hLogin, int hTransparent);

        /// <summary>
        /// A StringBuilder parameter is marshaled in and out as an ANSI character buffer of its
        /// capacity.
        /// </summary>
        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_SendData2CommonPort_Transparent")]
        private static extern int NV_Client_SendData2CommonPort_Transparent(int hLogin, int hTransparent, StringBuilder pBuffer, int nLength);

        /// <summary>
        /// This call and the remote image search take 64-bit task IDs through ref long, while the
        /// image download calls use int task IDs.
        /// </summary>
        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_RemoteCaptureImage")]
        private static extern bool NV_Client_RemoteCaptureImage(int hLogin, string pDeviceID, int nChannelIndex, string pFileName, int nDrawQuality, int nResolution, ref long nTaskId);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_FindRemoteImageFile")]
        private static extern bool NV_Client_FindRemoteImageFile(int hLogin, string pDeviceID, string pStartTime, string pEndTime, string pstrChannelList, ref long nQueryTaskId);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_CancelFindRemoteImageFile")]
        private static extern bool NV_Client_CancelFindRemoteImageFile(int hLogin, long nQueryTaskId);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_DownloadRemoteImageFile")]
        private static extern int NV_Client_DownloadRemoteImageFile(int hLogin, string pDeviceID, string pFileName, int nPosition, string pStoreFileName, ref int nTaskID);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_CancelDownloadRemoteImageFile")]
        private static extern int NV_Client_CancelDownloadRemoteImageFile(int hLogin, int nTaskID);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_StartDeviceRecord")]
        private static extern int NV_Client_StartDeviceRecord(int hLogin, string pDeviceID, int nChannelIndex, int nRecordType);

        [DllImport("MVS_Client_Business.dll", EntryPoint = "NV_Client_StopDeviceRecord")]
        private static extern int NV_Client_StopDeviceRecord(int hLogin, string pDeviceID, int nChannelIndex, int nRecordType);

        /// <summary>
        /// The LED entry points come from a second library. Initialize and Uninitialize are both
        /// called with the same fixed protocol type.
        /// </summary>
        [DllImport("MVS_LEDProtocol.dll", EntryPoint = "MVS_LEDProtocol_Initialize")]
        private static extern int MVS_LEDProtocol_Initialize(MVS_LEDProtocol_ProtocolType eProtocolType, IntPtr pReserved);

        [DllImport("MVS_LEDProtocol.dll", EntryPoint = "MVS_LEDProtocol_Uninitialize")]
        private static extern int MVS_LEDProtocol_Uninitialize(MVS_LEDProtocol_ProtocolType eProtocolType);

        [DllImport("MVS_LEDProtocol.dll", EntryPoint = "MVS_LEDProtocol_MaxLength")]
        private static extern int MVS_LEDProtocol_MaxLength(MVS_LEDProtocol_ProtocolType eProtocolType, ref int nMaxProtocolLength, ref int nMaxTextLength);

        [DllImport("MVS_LEDProtocol.dll", EntryPoint = "MVS_LEDProtocol_GetProtocol")]
        private static extern int MVS_LEDProtocol_GetProtocol(MVS_LEDProtocol_ProtocolType eProtocolType, ref s_MVS_LEDProtocol_Data pOperate, StringBuilder pProtocol, ref int nProtocolLength);

        /// <summary>
        /// The byte array is marshaled as a pointer to its first element, and its length is passed
        /// separately.
        /// </summary>
        [DllImport("MVS_LEDProtocol.dll", EntryPoint = "MVS_LEDProtocol_CheckAnswer")]
        private static extern int MVS_LEDProtocol_CheckAnswer(MVS_LEDProtocol_ProtocolType eProtocolType, IntPtr pRequireProtocol,int nRequireProtocolLength, byte[] pAnswerProtocol, int nAnswerPorotoclLength);

        private const string cnsDllName = "MVS_Client_Business.dll";
        private const string cnsLEDDllName = "MVS_LEDProtocol.dll";
        /// <summary>
        /// Static, so one table serves every instance. It starts empty, and then every code falls
        /// through to the prefixed hex text.
        /// </summary>
        private static Dictionary<string, string> _DictStrTableServerErrCode = new Dictionary<string, string>();
        /// <summary>
        /// Set only by a zero login result and cleared by Disconnect and Logout. It keeps
        /// Connect2Server from logging in twice.
        /// </summary>
        private bool _bConnected;
        /// <summary>
        /// The timeout used by Login, Request_DeviceList and OpenVideo. Other timed calls take
        /// their own dwTimeout argument.
        /// </summary>
        private int _nRequestTimeout;
        /// <summary>
        /// 0 means not logged in. Most instance methods test it for &gt; 0 before any native call,
        /// and Disconnect and Logout reset it to 0.
        /// </summary>
        private int _nClientDllHandler;
        /// <summary>
        /// Holds the delegate passed to native code so it cannot be collected while the native side
        /// may still call it. The two fields that follow serve the same purpose.
        /// </summary>
        private RequestDataProcEventHandler _fpRequestDataHandler;
        private EventNotifyProcEventHandler _fpEventNotify;
        private Client_TimeRecordReplayDataProc _fpTimeRecordReplayProc;
        /// <summary>
        /// Static, so the constructor of any instance sets it and the static Release clears it for
        /// all of them.
        /// </summary>
        private static bool _hadInitLEDDll = false;
    }
}
