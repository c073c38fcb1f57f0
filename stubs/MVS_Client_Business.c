/*
 * Stand-in for MVS_Client_Business.dll, the client of a video surveillance platform whose server
 * commands the devices in vehicles. It is not that client: it reaches no server and no device, and
 * it has no network, threads, video or sound. Its server is a data folder, named by the
 * environment variable MVS_SERVER_DIR (the current folder when it is unset), which holds:
 *   users.txt     one account a line: name password userType
 *   devices.txt   one device a line: deviceID channelCount longitude latitude (channels from 0)
 * Every answer is computed from the call and that folder. Callbacks are called from inside the
 * call that causes them, before it returns.
 *
 * Error codes (nonzero answers of the int functions; the bool functions answer false):
 *   0x01 not initialized          0x02 invalid parameter        0x03 unknown user
 *   0x04 wrong password           0x05 unknown handle or task   0x06 unknown device
 *   0x07 channel out of range     0x08 no room for a handle     0x09 nothing started to stop
 *   0x0A file could not be written
 * Request data kinds (nOperateType of the request data callback; the item is one line of text):
 *   1 device list entry (the devices.txt line)   2 GPS position ("longitude latitude")
 *   9 data from a serial port (the bytes sent, echoed by the peer; the channel is the port)
 * Event notify kinds (nNotifyType): 1 login done (nData = the user type), 2 logout.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define ERR_NOT_INITIALIZED 0x01
#define ERR_INVALID_PARAMETER 0x02
#define ERR_UNKNOWN_USER 0x03
#define ERR_WRONG_PASSWORD 0x04
#define ERR_UNKNOWN_HANDLE 0x05
#define ERR_UNKNOWN_DEVICE 0x06
#define ERR_BAD_CHANNEL 0x07
#define ERR_NO_ROOM 0x08
#define ERR_NOT_STARTED 0x09
#define ERR_WRITE 0x0A

#define DATA_DEVICE 1
#define DATA_GPS 2
#define DATA_SERIAL 9

#define EVENT_LOGIN 1
#define EVENT_LOGOUT 2

/* What a handle stands for. */
#define KIND_FREE 0
#define KIND_LOGIN 1
#define KIND_PLAY 2
#define KIND_PORT 3
#define KIND_BROADCAST 4
#define KIND_DEVICE_RECORD 5

/* A channel argument that is not checked. */
#define ANY_CHANNEL (-0x7FFFFFFF)
#define NO_CHANNEL (-1)
#define MAX_ITEMS 256
#define ID_SIZE 64
#define PATH_SIZE 4096
#define LINE_SIZE 1024

typedef void (*RequestDataProc)(int nLoginHandle, const char *sDeviceID, int nChannelID, int nOperateType, const void *pDataBuffer, int nBufferLenth, int nReserved1, int nReserved2, int dwUserData1, int dwUserData2);
typedef void (*EventNotifyProc)(int hLogin, int nNotifyType, int nData, int nReserved1, int nReserved2, int dwUserData1, int dwUserData2);
typedef void (*TimeRecordReplayDataProc)(int hLogin, int nOperateType, int nFrameType, const char *pDeviceID, int nChannelIndex, const char *pDataBuffer, int nBufferLenth, int nQueue, int nReserved1, int nReserved2, int dwUserData1, int dwUserData2);

/* A login, or something that a login opened or started. */
typedef struct {
    int nKind;
    int nHandle;
    int hLogin;
    char sDeviceID[ID_SIZE];
    int nChannel;
    FILE *pRecordFile;
    uint64_t nFlowRate;
} s_Item;

static int g_bInitialized = 0;
static int g_nProtocolType = 0;
static int g_nNextHandle = 1;
static s_Item g_items[MAX_ITEMS];
static RequestDataProc g_fnRequestData = NULL;
static int g_nRequestDataUser1 = 0, g_nRequestDataUser2 = 0;
static EventNotifyProc g_fnEventNotify = NULL;
static int g_nEventNotifyUser1 = 0, g_nEventNotifyUser2 = 0;
static TimeRecordReplayDataProc g_fnReplayData = NULL;
static int g_nReplayDataUser1 = 0, g_nReplayDataUser2 = 0;

static const char *ServerPath(char *sPath, const char *sName)
{
    const char *sDir = getenv("MVS_SERVER_DIR");
    snprintf(sPath, PATH_SIZE, "%s/%s", sDir != NULL && sDir[0] != '\0' ? sDir : ".", sName);
    return sPath;
}

static void FormatNow(char *sTime, size_t nSize)
{
    time_t nNow = time(NULL);
    strftime(sTime, nSize, "%Y-%m-%d %H:%M:%S", localtime(&nNow));
}

static s_Item *NewItem(int nKind, int hLogin, const char *sDeviceID, int nChannel)
{
    int i;
    for (i = 0; i < MAX_ITEMS; i++) {
        if (g_items[i].nKind == KIND_FREE) {
            memset(&g_items[i], 0, sizeof(s_Item));
            g_items[i].nKind = nKind;
            g_items[i].nHandle = g_nNextHandle++;
            g_items[i].hLogin = nKind == KIND_LOGIN ? g_items[i].nHandle : hLogin;
            snprintf(g_items[i].sDeviceID, ID_SIZE, "%s", sDeviceID);
            g_items[i].nChannel = nChannel;
            return &g_items[i];
        }
    }
    return NULL;
}

static s_Item *FindItem(int nHandle, int nKind)
{
    int i;
    for (i = 0; nHandle > 0 && i < MAX_ITEMS; i++) {
        if (g_items[i].nKind == nKind && g_items[i].nHandle == nHandle) {
            return &g_items[i];
        }
    }
    return NULL;
}

/* The item of that kind that the login holds for the device and channel. */
static s_Item *FindDeviceItem(int nKind, int hLogin, const char *sDeviceID, int nChannel)
{
    int i;
    for (i = 0; i < MAX_ITEMS; i++) {
        if (g_items[i].nKind == nKind && g_items[i].hLogin == hLogin && g_items[i].nChannel == nChannel && strcmp(g_items[i].sDeviceID, sDeviceID) == 0) {
            return &g_items[i];
        }
    }
    return NULL;
}

/* The handle of that kind, only when the login opened it. */
static s_Item *FindOwnItem(int nHandle, int nKind, int hLogin)
{
    s_Item *pItem = FindItem(nHandle, nKind);
    return pItem != NULL && pItem->hLogin == hLogin && FindItem(hLogin, KIND_LOGIN) != NULL ? pItem : NULL;
}

static void FreeItem(s_Item *pItem)
{
    if (pItem->pRecordFile != NULL) {
        fclose(pItem->pRecordFile);
    }
    memset(pItem, 0, sizeof(s_Item));
}

static int LoginError(int hLogin)
{
    if (!g_bInitialized) {
        return ERR_NOT_INITIALIZED;
    }
    return FindItem(hLogin, KIND_LOGIN) != NULL ? 0 : ERR_UNKNOWN_HANDLE;
}

/*
 * 0 when the login is valid, the device is in devices.txt and the channel within its count (or
 * ANY_CHANNEL); else the error code. sPosition, where given, gets "longitude latitude".
 */
static int CheckDevice(int hLogin, const char *sDeviceID, int nChannel, char *sPosition)
{
    char sPath[PATH_SIZE], sLine[LINE_SIZE], sID[ID_SIZE], sLongitude[ID_SIZE], sLatitude[ID_SIZE];
    int nChannels = 0, nResult = LoginError(hLogin);
    FILE *pFile;
    if (nResult != 0) {
        return nResult;
    }
    nResult = ERR_UNKNOWN_DEVICE;
    pFile = sDeviceID != NULL ? fopen(ServerPath(sPath, "devices.txt"), "r") : NULL;
    while (pFile != NULL && nResult == ERR_UNKNOWN_DEVICE && fgets(sLine, sizeof(sLine), pFile) != NULL) {
        if (sscanf(sLine, "%63s %d %63s %63s", sID, &nChannels, sLongitude, sLatitude) == 4 && strcmp(sID, sDeviceID) == 0) {
            nResult = nChannel == ANY_CHANNEL || (nChannel >= 0 && nChannel < nChannels) ? 0 : ERR_BAD_CHANNEL;
        }
    }
    if (pFile != NULL) {
        fclose(pFile);
    }
    if (nResult == 0 && sPosition != NULL) {
        snprintf(sPosition, LINE_SIZE, "%s %s", sLongitude, sLatitude);
    }
    return nResult;
}

/* Hands one item to the request data callback and counts its bytes for the login. */
static void SendData(int hLogin, const char *sDeviceID, int nChannel, int nOperateType, const void *pData, int nLength)
{
    s_Item *pLogin = FindItem(hLogin, KIND_LOGIN);
    if (pLogin != NULL) {
        pLogin->nFlowRate += (uint64_t)nLength;
    }
    if (g_fnRequestData != NULL) {
        g_fnRequestData(hLogin, sDeviceID, nChannel, nOperateType, pData, nLength, 0, 0, g_nRequestDataUser1, g_nRequestDataUser2);
    }
}

static void Notify(int hLogin, int nNotifyType, int nData)
{
    if (g_fnEventNotify != NULL) {
        g_fnEventNotify(hLogin, nNotifyType, nData, 0, 0, g_nEventNotifyUser1, g_nEventNotifyUser2);
    }
}

/* Sends the device's position as a GPS item; false for an unknown device. */
static int SendPosition(int hLogin, const char *sDeviceID)
{
    char sPosition[LINE_SIZE];
    if (CheckDevice(hLogin, sDeviceID, ANY_CHANNEL, sPosition) != 0) {
        return 0;
    }
    SendData(hLogin, sDeviceID, NO_CHANNEL, DATA_GPS, sPosition, (int)strlen(sPosition));
    return 1;
}

/* Writes a blank 1x1 24-bit BMP; 0 or ERR_WRITE. */
static int WriteBlankBmp(const char *sFileName)
{
    static const unsigned char pBmp[58] = {
        'B', 'M', 58, 0, 0, 0, 0, 0, 0, 0, 54, 0, 0, 0,
        40, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 24, 0, 0, 0, 0, 0, 4, 0, 0, 0,
        0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
        0xFF, 0xFF, 0xFF, 0
    };
    FILE *pFile = sFileName != NULL ? fopen(sFileName, "wb") : NULL;
    int nResult = pFile != NULL && fwrite(pBmp, 1, sizeof(pBmp), pFile) == sizeof(pBmp) ? 0 : ERR_WRITE;
    if (pFile != NULL && fclose(pFile) != 0) {
        nResult = ERR_WRITE;
    }
    return nResult;
}

/* Calls CheckDevice for each device of a comma-separated list and, when all are known, sets or clears their broadcast. */
static int SetBroadcast(int hLogin, const char *pstrDeviceIDList, int bStart)
{
    char sList[LINE_SIZE], *sDeviceID, *pSave = NULL;
    int nPass, nDevices = 0;
    for (nPass = 0; nPass < 2; nPass++) {
        snprintf(sList, sizeof(sList), "%s", pstrDeviceIDList != NULL ? pstrDeviceIDList : "");
        for (sDeviceID = strtok_r(sList, ", ", &pSave); sDeviceID != NULL; sDeviceID = strtok_r(NULL, ", ", &pSave)) {
            s_Item *pBroadcast = FindDeviceItem(KIND_BROADCAST, hLogin, sDeviceID, NO_CHANNEL);
            if (nPass == 0 && (CheckDevice(hLogin, sDeviceID, ANY_CHANNEL, NULL) != 0 || (!bStart && pBroadcast == NULL))) {
                return 0;
            }
            if (nPass == 1 && bStart && pBroadcast == NULL && NewItem(KIND_BROADCAST, hLogin, sDeviceID, NO_CHANNEL) == NULL) {
                return 0;
            }
            if (nPass == 1 && !bStart && pBroadcast != NULL) {
                FreeItem(pBroadcast);
            }
            nDevices++;
        }
    }
    return nDevices > 0;
}

int NV_Client_InitializeEx(int nSendBufLen, int nRecvBufLen, int bReceivedTimeoutControl, int nReceivedTimeOutMilliSecond, int bSendHeartBeat, int nHeartBeatInterval)
{
    g_bInitialized = 1;
    return 0;
}

int NV_Client_Uninitialize(void)
{
    int i;
    for (i = 0; i < MAX_ITEMS; i++) {
        FreeItem(&g_items[i]);
    }
    g_fnRequestData = NULL;
    g_fnEventNotify = NULL;
    g_fnReplayData = NULL;
    g_bInitialized = 0;
    return 0;
}

int NV_Client_SetProtocolType(int nProtocolType)
{
    if (!g_bInitialized) {
        return 0;
    }
    g_nProtocolType = nProtocolType;
    return 1;
}

void NV_Client_SetRequestDataCallBack(int dwUserData1, int dwUserData2, RequestDataProc fnProc)
{
    g_fnRequestData = fnProc;
    g_nRequestDataUser1 = dwUserData1;
    g_nRequestDataUser2 = dwUserData2;
}

void NV_Client_SetEventNotifyProcCallBack(int dwUserData1, int dwUserData2, EventNotifyProc fnProc)
{
    g_fnEventNotify = fnProc;
    g_nEventNotifyUser1 = dwUserData1;
    g_nEventNotifyUser2 = dwUserData2;
}

void NV_Client_SetTimeRecordReplayDataCallBack(int dwUserData1, int dwUserData2, TimeRecordReplayDataProc fnProc)
{
    g_fnReplayData = fnProc;
    g_nReplayDataUser1 = dwUserData1;
    g_nReplayDataUser2 = dwUserData2;
}

int NV_Client_Login(const char *sUrl, short nPort, const char *sUserName, const char *sPassWord, int *hLogin, int nTimeOut, int *nUserType)
{
    char sPath[PATH_SIZE], sLine[LINE_SIZE], sName[LINE_SIZE], sPassword[LINE_SIZE];
    int nType = 0, nResult = ERR_UNKNOWN_USER;
    s_Item *pLogin;
    FILE *pFile;
    if (!g_bInitialized) {
        return ERR_NOT_INITIALIZED;
    }
    if (sUrl == NULL || sUrl[0] == '\0' || (unsigned short)nPort == 0 || sUserName == NULL || sPassWord == NULL) {
        return ERR_INVALID_PARAMETER;
    }
    pFile = fopen(ServerPath(sPath, "users.txt"), "r");
    while (pFile != NULL && nResult == ERR_UNKNOWN_USER && fgets(sLine, sizeof(sLine), pFile) != NULL) {
        if (sscanf(sLine, "%1023s %1023s %d", sName, sPassword, &nType) == 3 && strcmp(sName, sUserName) == 0) {
            nResult = strcmp(sPassword, sPassWord) == 0 ? 0 : ERR_WRONG_PASSWORD;
        }
    }
    if (pFile != NULL) {
        fclose(pFile);
    }
    if (nResult != 0) {
        return nResult;
    }
    if ((pLogin = NewItem(KIND_LOGIN, 0, "", NO_CHANNEL)) == NULL) {
        return ERR_NO_ROOM;
    }
    *hLogin = pLogin->nHandle;
    *nUserType = nType;
    Notify(pLogin->nHandle, EVENT_LOGIN, nType);
    return 0;
}

int NV_Client_LogOut(int hLogin)
{
    int i, nResult = LoginError(hLogin);
    if (nResult != 0) {
        return nResult;
    }
    Notify(hLogin, EVENT_LOGOUT, 0);
    for (i = 0; i < MAX_ITEMS; i++) {
        if (g_items[i].nKind != KIND_FREE && g_items[i].hLogin == hLogin) {
            FreeItem(&g_items[i]);
        }
    }
    return 0;
}

int NV_Client_Request_DeviceList(int hLogin, int nTimeOut)
{
    char sPath[PATH_SIZE], sLine[LINE_SIZE], sID[ID_SIZE];
    int nResult = LoginError(hLogin);
    FILE *pFile = nResult == 0 ? fopen(ServerPath(sPath, "devices.txt"), "r") : NULL;
    while (pFile != NULL && fgets(sLine, sizeof(sLine), pFile) != NULL) {
        sLine[strcspn(sLine, "\r\n")] = '\0';
        if (sscanf(sLine, "%63s", sID) == 1) {
            SendData(hLogin, sID, NO_CHANNEL, DATA_DEVICE, sLine, (int)strlen(sLine));
        }
    }
    if (pFile != NULL) {
        fclose(pFile);
    }
    return nResult;
}

int NV_Client_OpenVideo(const char *sDeviceID, int nChnl, unsigned char bMediaType, void *hPlayWnd, int nTimeOut, int hLogin, int *hVideoLogin, void *fnProc, int dwUserData1, int dwUserData2)
{
    int nResult = CheckDevice(hLogin, sDeviceID, nChnl, NULL);
    s_Item *pPlay = nResult == 0 ? NewItem(KIND_PLAY, hLogin, sDeviceID, nChnl) : NULL;
    if (nResult == 0 && pPlay == NULL) {
        nResult = ERR_NO_ROOM;
    }
    if (pPlay != NULL) {
        *hVideoLogin = pPlay->nHandle;
    }
    return nResult;
}

int NV_Client_CloseVideo(int hVideoLogin)
{
    s_Item *pPlay = FindItem(hVideoLogin, KIND_PLAY);
    if (pPlay != NULL) {
        FreeItem(pPlay);
    }
    return pPlay != NULL;
}

int NV_Client_SetDrawWindowMode(int hVideoLogin, int bDrawMode)
{
    return FindItem(hVideoLogin, KIND_PLAY) != NULL;
}

int NV_Client_OpenStreamingSound(int hVideoLogin)
{
    return FindItem(hVideoLogin, KIND_PLAY) != NULL;
}

int NV_Client_ClsoeStreamingSound(int hVideoLogin)
{
    return FindItem(hVideoLogin, KIND_PLAY) != NULL;
}

int NV_Client_StartRecord(int hVideoLogin, const char *pFileName)
{
    char sTime[32];
    s_Item *pPlay = FindItem(hVideoLogin, KIND_PLAY);
    if (pPlay == NULL || pPlay->pRecordFile != NULL || pFileName == NULL || (pPlay->pRecordFile = fopen(pFileName, "w")) == NULL) {
        return 0;
    }
    FormatNow(sTime, sizeof(sTime));
    fprintf(pPlay->pRecordFile, "%s %d start %s\n", pPlay->sDeviceID, pPlay->nChannel, sTime);
    return 1;
}

int NV_Client_StopRecord(int hVideoLogin)
{
    char sTime[32];
    s_Item *pPlay = FindItem(hVideoLogin, KIND_PLAY);
    int bClosed;
    if (pPlay == NULL || pPlay->pRecordFile == NULL) {
        return 0;
    }
    FormatNow(sTime, sizeof(sTime));
    fprintf(pPlay->pRecordFile, "stop %s\n", sTime);
    bClosed = fclose(pPlay->pRecordFile) == 0;
    pPlay->pRecordFile = NULL;
    return bClosed;
}

int NV_Client_LocalCaptureImage(int hVideoLogin, const char *pFileName)
{
    return FindItem(hVideoLogin, KIND_PLAY) != NULL && WriteBlankBmp(pFileName) == 0;
}

int NV_Client_SubscribeBFrame(int hLogin, const char *sDeviceID, int bSubscribeBF)
{
    return bSubscribeBF ? SendPosition(hLogin, sDeviceID) : CheckDevice(hLogin, sDeviceID, ANY_CHANNEL, NULL) == 0;
}

int NV_Client_SubscribeAFrame(int hLogin, const char *sDeviceID, int bSubscribeAF)
{
    return CheckDevice(hLogin, sDeviceID, ANY_CHANNEL, NULL) == 0;
}

int NV_Client_GetLastOffLinePosition(int hLogin, const char *sDeviceID)
{
    return SendPosition(hLogin, sDeviceID);
}

int NV_Client_StartAudioBroadcast(int hLogin, const char *pstrDeviceIDList)
{
    return SetBroadcast(hLogin, pstrDeviceIDList, 1);
}

int NV_Client_StopAudioBroadcast(int hLogin, const char *pstrDeviceIDList)
{
    return SetBroadcast(hLogin, pstrDeviceIDList, 0);
}

int NV_Client_AudioTalk(int hLogin, const char *pDeviceID, int bTalk)
{
    return CheckDevice(hLogin, pDeviceID, ANY_CHANNEL, NULL) == 0;
}

int NV_Client_PTZControl(int hLogin, const char *pDeviceID, int nChannel, int nPTZCommand, int resver1, int resver2)
{
    return CheckDevice(hLogin, pDeviceID, nChannel, NULL);
}

int NV_Client_DevicePowerControl(int hLogin, const char *pDeviceID, int nOutputControlType)
{
    return CheckDevice(hLogin, pDeviceID, ANY_CHANNEL, NULL);
}

int NV_Client_DispatchText(int hLogin, const char *pDeviceID, int nMode, int nScreen_x, int nScreen_y, int stayTime, const char *pContextData, int nContextLength)
{
    int nResult = CheckDevice(hLogin, pDeviceID, ANY_CHANNEL, NULL);
    if (nResult == 0 && (pContextData == NULL || (int)strlen(pContextData) != nContextLength)) {
        nResult = ERR_INVALID_PARAMETER;
    }
    return nResult;
}

int NV_Client_StartDeviceRecord(int hLogin, const char *pDeviceID, int nChannelIndex, int nRecordType)
{
    int nResult = CheckDevice(hLogin, pDeviceID, nChannelIndex, NULL);
    if (nResult == 0 && FindDeviceItem(KIND_DEVICE_RECORD, hLogin, pDeviceID, nChannelIndex) == NULL && NewItem(KIND_DEVICE_RECORD, hLogin, pDeviceID, nChannelIndex) == NULL) {
        nResult = ERR_NO_ROOM;
    }
    return nResult;
}

int NV_Client_StopDeviceRecord(int hLogin, const char *pDeviceID, int nChannelIndex, int nRecordType)
{
    int nResult = CheckDevice(hLogin, pDeviceID, nChannelIndex, NULL);
    s_Item *pRecord = nResult == 0 ? FindDeviceItem(KIND_DEVICE_RECORD, hLogin, pDeviceID, nChannelIndex) : NULL;
    if (nResult == 0 && pRecord == NULL) {
        nResult = ERR_NOT_STARTED;
    }
    if (pRecord != NULL) {
        FreeItem(pRecord);
    }
    return nResult;
}

int NV_Client_OpenCommonPort_Transparent(int hLogin, const char *pDeviceID, int nCommonPort, int nStopBit, int nCheckBit, int nDataBit, int dwBuand, int *hTransparent)
{
    int nResult = CheckDevice(hLogin, pDeviceID, ANY_CHANNEL, NULL);
    s_Item *pPort = NULL;
    if (nResult == 0 && (nDataBit < 5 || nDataBit > 8 || (nStopBit != 1 && nStopBit != 2) || dwBuand <= 0)) {
        nResult = ERR_INVALID_PARAMETER;
    }
    if (nResult == 0 && (pPort = NewItem(KIND_PORT, hLogin, pDeviceID, nCommonPort)) == NULL) {
        nResult = ERR_NO_ROOM;
    }
    if (pPort != NULL) {
        *hTransparent = pPort->nHandle;
    }
    return nResult;
}

int NV_Client_SendData2CommonPort_Transparent(int hLogin, int hTransparent, const char *pBuffer, int nLength)
{
    s_Item *pPort = FindOwnItem(hTransparent, KIND_PORT, hLogin);
    if (pPort == NULL) {
        return ERR_UNKNOWN_HANDLE;
    }
    if (pBuffer == NULL || nLength < 0) {
        return ERR_INVALID_PARAMETER;
    }
    SendData(hLogin, pPort->sDeviceID, pPort->nChannel, DATA_SERIAL, pBuffer, nLength);
    return 0;
}

int NV_Client_CloseCommonPort_Transparent(int hLogin, int hTransparent)
{
    s_Item *pPort = FindOwnItem(hTransparent, KIND_PORT, hLogin);
    if (pPort == NULL) {
        return ERR_UNKNOWN_HANDLE;
    }
    FreeItem(pPort);
    return 0;
}

int NV_Client_GetFlowRateCounter(int hLogin, uint64_t *nFlowRate)
{
    int nResult = LoginError(hLogin);
    if (nResult == 0) {
        *nFlowRate = FindItem(hLogin, KIND_LOGIN)->nFlowRate;
    }
    return nResult;
}
