/*
 * Stand-in for MVS_Client_Business.dll, the client of a video surveillance platform whose server
 * commands the devices in vehicles. It is not that client: it reaches no server and no device, and
 * it has no network, threads, video or sound. Its server is a data folder, named by the
 * environment variable MVS_SERVER_DIR (the current folder when it is unset), which holds:
 *   users.txt     one account a line: name password userType
 *   devices.txt   one device a line: deviceID channelCount longitude latitude (channels from 0)
 *   <deviceID>/   the files stored for that device: recordings yyyyMMddHHmmss_C.rec (C is the
 *                 channel), GPS tracks yyyyMMddHHmmss.gps, images yyyyMMddHHmmss_C.jpg
 *   server.db     the SQLite database that SQL runs on; created when missing
 * A caller's time ("2026-12-13 08:00:00") is compared by its digits with a file's 14-digit stamp.
 * Every answer is computed from the call and that folder. Callbacks are called from inside the
 * call that causes them, before it returns. It holds at most 256 logins, handles and tasks at
 * once; what a login opened or was given ends with it, and everything ends with Uninitialize.
 *
 * Error codes (nonzero answers of the int functions; the bool functions answer false):
 *   0x01 not initialized          0x02 invalid parameter        0x03 unknown user
 *   0x04 wrong password           0x05 unknown handle or task   0x06 unknown device
 *   0x07 channel out of range     0x08 no room for a handle     0x09 nothing started to stop
 *   0x0A file could not be written    0x0B file not stored, or none in range
 *   0x0C SQL refused by the database
 * Request data kinds (nOperateType of the request data callback; the item is one line of text):
 *   1 device list entry (the devices.txt line)   2 GPS position ("longitude latitude")
 *   3 found recording, 4 found GPS track, 5 found image ("name size"; the file's channel)
 *   6 find finished (the number found)     7 database row (its columns joined by tabs)
 *   8 database finished (the number of rows)
 *   9 data from a serial port (the bytes sent, echoed by the peer; the channel is the port)
 * Event notify kinds (nNotifyType): 1 login done (nData = the user type), 2 logout,
 *   3 task finished (nData = the task id).
 * Time record replay kinds (nOperateType): 1 a recording's text (nQueue = its index in stamp
 *   order), 2 the end mark (nQueue = the number replayed).
 */
#include <ctype.h>
#include <dirent.h>
#include <sqlite3.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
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
#define ERR_NOT_STORED 0x0B
#define ERR_DATABASE 0x0C

#define DATA_DEVICE 1
#define DATA_GPS 2
#define DATA_FOUND_RECORDING 3
#define DATA_FIND_FINISHED 6
#define DATA_DATABASE_ROW 7
#define DATA_DATABASE_FINISHED 8
#define DATA_SERIAL 9

#define EVENT_LOGIN 1
#define EVENT_LOGOUT 2
#define EVENT_TASK_FINISHED 3

#define REPLAY_DATA 1
#define REPLAY_END 2

/* The kinds of stored file; DATA_FOUND_RECORDING + a kind is the kind's found item. */
#define FILE_RECORDING 0
#define FILE_GPS_TRACK 1
#define FILE_IMAGE 2

/* What a handle stands for. */
#define KIND_FREE 0
#define KIND_LOGIN 1
#define KIND_PLAY 2
#define KIND_PORT 3
#define KIND_BROADCAST 4
#define KIND_DEVICE_RECORD 5
#define KIND_CAPTURE 6
#define KIND_REPLAY 7
#define KIND_TIME_DOWNLOAD 8
/* KIND_FIND + a file kind: a query task; KIND_DOWNLOAD + a file kind: a download task. */
#define KIND_FIND 10
#define KIND_DOWNLOAD 20

/* A channel argument that is not checked. */
#define ANY_CHANNEL (-0x7FFFFFFF)
#define NO_CHANNEL (-1)
#define MAX_ITEMS 256
#define ID_SIZE 64
#define PATH_SIZE 4096
#define LINE_SIZE 1024
#define STAMP_LENGTH 14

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

/* Counts bytes handed to the login. */
static void AddFlow(int hLogin, size_t nLength)
{
    s_Item *pLogin = FindItem(hLogin, KIND_LOGIN);
    if (pLogin != NULL) {
        pLogin->nFlowRate += (uint64_t)nLength;
    }
}

/* Hands one item to the request data callback and counts its bytes for the login. */
static void SendData(int hLogin, const char *sDeviceID, int nChannel, int nOperateType, const void *pData, int nLength)
{
    AddFlow(hLogin, (size_t)nLength);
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

static const char *g_pFileSuffixes[] = { ".rec", ".gps", ".jpg" };

/* A stored file: its name and channel (NO_CHANNEL for a GPS track). */
typedef struct {
    char sName[256];
    int nChannel;
} s_StoredFile;

typedef struct {
    int hLogin;
    int nRows;
} s_RowContext;

static const char *StoredPath(char *sPath, const char *sDeviceID, const char *sFileName)
{
    char sName[LINE_SIZE];
    snprintf(sName, sizeof(sName), "%s/%s", sDeviceID, sFileName);
    return ServerPath(sPath, sName);
}

/* True when sName is a stored file of that kind; *pnChannel gets its channel. */
static int MatchStoredName(const char *sName, int nFileKind, int *pnChannel)
{
    size_t nLength = strlen(sName), i;
    *pnChannel = NO_CHANNEL;
    for (i = 0; i < STAMP_LENGTH; i++) {
        if (!isdigit((unsigned char)sName[i])) {
            return 0;
        }
    }
    if (nLength < STAMP_LENGTH + 4 || strcmp(sName + nLength - 4, g_pFileSuffixes[nFileKind]) != 0) {
        return 0;
    }
    if (nFileKind == FILE_GPS_TRACK) {
        return nLength == STAMP_LENGTH + 4;
    }
    if (sName[STAMP_LENGTH] != '_' || nLength == STAMP_LENGTH + 5) {
        return 0;
    }
    for (i = STAMP_LENGTH + 1; i < nLength - 4; i++) {
        if (!isdigit((unsigned char)sName[i])) {
            return 0;
        }
    }
    *pnChannel = atoi(sName + STAMP_LENGTH + 1);
    return 1;
}

/* The first 14 digits of a caller's time, padded with zeros. */
static void TimeStamp(const char *sTime, char *sStamp)
{
    int nDigits = 0;
    for (; sTime != NULL && *sTime != '\0' && nDigits < STAMP_LENGTH; sTime++) {
        if (isdigit((unsigned char)*sTime)) {
            sStamp[nDigits++] = *sTime;
        }
    }
    while (nDigits < STAMP_LENGTH) {
        sStamp[nDigits++] = '0';
    }
    sStamp[STAMP_LENGTH] = '\0';
}

static int InChannelList(const char *sChannels, int nChannel)
{
    char sList[LINE_SIZE], *sToken, *pSave = NULL;
    snprintf(sList, sizeof(sList), "%s", sChannels);
    for (sToken = strtok_r(sList, ", ", &pSave); sToken != NULL; sToken = strtok_r(NULL, ", ", &pSave)) {
        if (atoi(sToken) == nChannel) {
            return 1;
        }
    }
    return 0;
}

/*
 * The device's stored files of that kind whose stamp lies between the two times, in stamp order,
 * kept by channel: those in sChannels where it is given, else those of nChannel, or all where
 * nChannel is ANY_CHANNEL. The caller frees *ppFiles.
 */
static int ListStored(const char *sDeviceID, int nFileKind, const char *sStartTime, const char *sEndTime, const char *sChannels, int nChannel, s_StoredFile **ppFiles)
{
    char sPath[PATH_SIZE], sStart[STAMP_LENGTH + 1], sEnd[STAMP_LENGTH + 1];
    struct dirent **ppEntries = NULL;
    int nEntries, nCount = 0, nFileChannel, i;
    TimeStamp(sStartTime, sStart);
    TimeStamp(sEndTime, sEnd);
    nEntries = scandir(ServerPath(sPath, sDeviceID), &ppEntries, NULL, alphasort);
    *ppFiles = calloc(nEntries > 0 ? nEntries : 1, sizeof(s_StoredFile));
    for (i = 0; i < nEntries; i++) {
        const char *sName = ppEntries[i]->d_name;
        if (*ppFiles != NULL && MatchStoredName(sName, nFileKind, &nFileChannel) && strncmp(sName, sStart, STAMP_LENGTH) >= 0 && strncmp(sName, sEnd, STAMP_LENGTH) <= 0
            && (sChannels != NULL ? InChannelList(sChannels, nFileChannel) : nChannel == ANY_CHANNEL || nFileChannel == nChannel)) {
            snprintf((*ppFiles)[nCount].sName, sizeof((*ppFiles)[nCount].sName), "%s", sName);
            (*ppFiles)[nCount++].nChannel = nFileChannel;
        }
        free(ppEntries[i]);
    }
    free(ppEntries);
    return nCount;
}

/* The recordings of one channel between the two times, for replay and download by time: 0 with at least one, else an error code. */
static int ListChannelRecordings(int hLogin, const char *sDeviceID, int nChannel, const char *sStartTime, const char *sEndTime, s_StoredFile **ppFiles, int *pnCount)
{
    int nResult = CheckDevice(hLogin, sDeviceID, nChannel, NULL);
    if (nResult == 0 && (*pnCount = ListStored(sDeviceID, FILE_RECORDING, sStartTime, sEndTime, NULL, nChannel, ppFiles)) == 0) {
        nResult = ERR_NOT_STORED;
    }
    return nResult;
}

/* Gives the login a task of that kind in *pnTaskId; a finished one raises task finished. */
static int StartTask(int hLogin, int nKind, const char *sDeviceID, int *pnTaskId, int bFinished)
{
    s_Item *pTask = NewItem(nKind, hLogin, sDeviceID, NO_CHANNEL);
    if (pTask == NULL) {
        return ERR_NO_ROOM;
    }
    *pnTaskId = pTask->nHandle;
    if (bFinished) {
        Notify(hLogin, EVENT_TASK_FINISHED, pTask->nHandle);
    }
    return 0;
}

/* Ends a task of that kind that the login was given; 0, or ERR_UNKNOWN_HANDLE. */
static int EndTask(int hLogin, int nTaskId, int nKind)
{
    s_Item *pTask = FindOwnItem(nTaskId, nKind, hLogin);
    if (pTask == NULL) {
        return ERR_UNKNOWN_HANDLE;
    }
    FreeItem(pTask);
    return 0;
}

/* Sends one found item a stored file, then find finished; a query task id in *pnQueryTaskId. */
static int FindStored(int hLogin, const char *sDeviceID, int nFileKind, const char *sStartTime, const char *sEndTime, const char *sChannels, int *pnQueryTaskId)
{
    char sPath[PATH_SIZE], sItem[LINE_SIZE];
    s_StoredFile *pFiles;
    struct stat fileStat;
    int nCount, i;
    if (CheckDevice(hLogin, sDeviceID, ANY_CHANNEL, NULL) != 0 || StartTask(hLogin, KIND_FIND + nFileKind, sDeviceID, pnQueryTaskId, 0) != 0) {
        return 0;
    }
    nCount = ListStored(sDeviceID, nFileKind, sStartTime, sEndTime, sChannels, ANY_CHANNEL, &pFiles);
    for (i = 0; i < nCount; i++) {
        long nSize = stat(StoredPath(sPath, sDeviceID, pFiles[i].sName), &fileStat) == 0 ? (long)fileStat.st_size : 0;
        snprintf(sItem, sizeof(sItem), "%s %ld", pFiles[i].sName, nSize);
        SendData(hLogin, sDeviceID, pFiles[i].nChannel, DATA_FOUND_RECORDING + nFileKind, sItem, (int)strlen(sItem));
    }
    snprintf(sItem, sizeof(sItem), "%d", nCount);
    SendData(hLogin, sDeviceID, NO_CHANNEL, DATA_FIND_FINISHED, sItem, (int)strlen(sItem));
    free(pFiles);
    return 1;
}

/* Copies the stored files, each from nPosition on, joined into sStoreFileName; 0 or an error code. */
static int CopyStored(int hLogin, const char *sDeviceID, const s_StoredFile *pFiles, int nCount, int nPosition, const char *sStoreFileName)
{
    char sPath[PATH_SIZE], pBuffer[8192];
    FILE *pTo = NULL;
    int nResult = 0, i;
    size_t nRead;
    for (i = 0; nResult == 0 && i < nCount; i++) {
        FILE *pFrom = fopen(StoredPath(sPath, sDeviceID, pFiles[i].sName), "rb");
        if (pFrom == NULL) {
            nResult = ERR_NOT_STORED;
        }
        else if (fseek(pFrom, nPosition, SEEK_SET) != 0) {
            nResult = ERR_INVALID_PARAMETER;
        }
        else if (pTo == NULL && (sStoreFileName == NULL || (pTo = fopen(sStoreFileName, "wb")) == NULL)) {
            nResult = ERR_WRITE;
        }
        while (nResult == 0 && (nRead = fread(pBuffer, 1, sizeof(pBuffer), pFrom)) > 0) {
            nResult = fwrite(pBuffer, 1, nRead, pTo) == nRead ? 0 : ERR_WRITE;
            AddFlow(hLogin, nRead);
        }
        if (pFrom != NULL) {
            fclose(pFrom);
        }
    }
    if (pTo != NULL && fclose(pTo) != 0 && nResult == 0) {
        nResult = ERR_WRITE;
    }
    return nResult;
}

/* Downloads one named stored file of that kind; a finished task id in *pnTaskID. */
static int DownloadStored(int hLogin, const char *sDeviceID, int nFileKind, const char *sFileName, int nPosition, const char *sStoreFileName, int *pnTaskID)
{
    s_StoredFile file;
    int nResult = CheckDevice(hLogin, sDeviceID, ANY_CHANNEL, NULL);
    if (nResult == 0 && (sFileName == NULL || !MatchStoredName(sFileName, nFileKind, &file.nChannel))) {
        nResult = ERR_NOT_STORED;
    }
    if (nResult == 0) {
        snprintf(file.sName, sizeof(file.sName), "%s", sFileName);
        nResult = CopyStored(hLogin, sDeviceID, &file, 1, nPosition, sStoreFileName);
    }
    return nResult == 0 ? StartTask(hLogin, KIND_DOWNLOAD + nFileKind, sDeviceID, pnTaskID, 1) : nResult;
}

/* Reads a stored file whole, with a terminator; NULL when it can't. The caller frees it. */
static char *ReadStored(const char *sDeviceID, const char *sFileName, int *pnLength)
{
    char sPath[PATH_SIZE], *pText = NULL;
    FILE *pFile = fopen(StoredPath(sPath, sDeviceID, sFileName), "rb");
    long nSize = pFile != NULL && fseek(pFile, 0, SEEK_END) == 0 ? ftell(pFile) : -1;
    if (nSize >= 0 && fseek(pFile, 0, SEEK_SET) == 0 && (pText = calloc((size_t)nSize + 1, 1)) != NULL) {
        *pnLength = (int)fread(pText, 1, (size_t)nSize, pFile);
    }
    if (pFile != NULL) {
        fclose(pFile);
    }
    return pText;
}

static void SendReplay(int hLogin, int nOperateType, const char *sDeviceID, int nChannel, const char *pText, int nLength, int nQueue)
{
    AddFlow(hLogin, nLength);
    if (g_fnReplayData != NULL) {
        g_fnReplayData(hLogin, nOperateType, 0, sDeviceID, nChannel, pText, nLength, nQueue, 0, 0, g_nReplayDataUser1, g_nReplayDataUser2);
    }
}

/* sqlite3_exec's row callback: sends the row's columns joined by tabs as a database row. */
static int SendRow(void *pContext, int nColumns, char **ppValues, char **ppNames)
{
    s_RowContext *pRows = pContext;
    size_t nLength = 0;
    char *sRow, *pEnd;
    int i;
    for (i = 0; i < nColumns; i++) {
        nLength += (ppValues[i] != NULL ? strlen(ppValues[i]) : 0) + 1;
    }
    if ((sRow = pEnd = calloc(nLength + 1, 1)) == NULL) {
        return 1;
    }
    for (i = 0; i < nColumns; i++) {
        pEnd += sprintf(pEnd, "%s%s", i > 0 ? "\t" : "", ppValues[i] != NULL ? ppValues[i] : "");
    }
    SendData(pRows->hLogin, "", NO_CHANNEL, DATA_DATABASE_ROW, sRow, (int)(pEnd - sRow));
    free(sRow);
    pRows->nRows++;
    return 0;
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

int NV_Client_FindRemoteFile(int hLogin, const char *pDeviceID, const char *pStartTime, const char *pEndTime, const char *pstrChannelList, int nType, int bIsServer, int *nQueryTaskId)
{
    return FindStored(hLogin, pDeviceID, FILE_RECORDING, pStartTime, pEndTime, pstrChannelList, nQueryTaskId);
}

int NV_Client_CancelFindRemoteFile(int hLogin, int nQueryTaskId)
{
    return EndTask(hLogin, nQueryTaskId, KIND_FIND + FILE_RECORDING) == 0;
}

int NV_Client_DownloadRemoteFile(int hLogin, const char *pDeviceID, const char *pFileName, int nPosition, const char *pStoreFileName, int *nTaskID, int bIsServer)
{
    return DownloadStored(hLogin, pDeviceID, FILE_RECORDING, pFileName, nPosition, pStoreFileName, nTaskID);
}

int NV_Client_CancelDownloadRemoteFile(int hLogin, int nTaskID)
{
    return EndTask(hLogin, nTaskID, KIND_DOWNLOAD + FILE_RECORDING);
}

int NV_Client_FindGpsTrackFile(int hLogin, const char *pDeviceID, const char *pStartTime, const char *pEndTime, int nType, int *nQueryTaskId)
{
    return FindStored(hLogin, pDeviceID, FILE_GPS_TRACK, pStartTime, pEndTime, NULL, nQueryTaskId);
}

int NV_Client_CancelFindGpsTrackFile(int hLogin, int nQueryTaskId)
{
    return EndTask(hLogin, nQueryTaskId, KIND_FIND + FILE_GPS_TRACK) == 0;
}

int NV_Client_DownloadGpsTrackFile(int hLogin, const char *pDeviceID, const char *pFileName, int nPosition, const char *pStoreFileName, int *nTaskID)
{
    return DownloadStored(hLogin, pDeviceID, FILE_GPS_TRACK, pFileName, nPosition, pStoreFileName, nTaskID);
}

int NV_Client_CancelDownloadGpsTrackFile(int hLogin, int nTaskID)
{
    return EndTask(hLogin, nTaskID, KIND_DOWNLOAD + FILE_GPS_TRACK);
}

int NV_Client_RemoteCaptureImage(int hLogin, const char *pDeviceID, int nChannelIndex, const char *pFileName, int nDrawQuality, int nResolution, int64_t *nTaskId)
{
    int nTask = 0, nResult = CheckDevice(hLogin, pDeviceID, nChannelIndex, NULL);
    if (nResult == 0) {
        nResult = WriteBlankBmp(pFileName);
    }
    if (nResult == 0 && (nResult = StartTask(hLogin, KIND_CAPTURE, pDeviceID, &nTask, 1)) == 0) {
        *nTaskId = nTask;
    }
    return nResult == 0;
}

int NV_Client_FindRemoteImageFile(int hLogin, const char *pDeviceID, const char *pStartTime, const char *pEndTime, const char *pstrChannelList, int64_t *nQueryTaskId)
{
    int nTask = 0;
    if (!FindStored(hLogin, pDeviceID, FILE_IMAGE, pStartTime, pEndTime, pstrChannelList, &nTask)) {
        return 0;
    }
    *nQueryTaskId = nTask;
    return 1;
}

int NV_Client_CancelFindRemoteImageFile(int hLogin, int64_t nQueryTaskId)
{
    return nQueryTaskId <= 0x7FFFFFFF && EndTask(hLogin, (int)nQueryTaskId, KIND_FIND + FILE_IMAGE) == 0;
}

int NV_Client_DownloadRemoteImageFile(int hLogin, const char *pDeviceID, const char *pFileName, int nPosition, const char *pStoreFileName, int *nTaskID)
{
    return DownloadStored(hLogin, pDeviceID, FILE_IMAGE, pFileName, nPosition, pStoreFileName, nTaskID);
}

int NV_Client_CancelDownloadRemoteImageFile(int hLogin, int nTaskID)
{
    return EndTask(hLogin, nTaskID, KIND_DOWNLOAD + FILE_IMAGE);
}

int NV_Client_TimeRecordReplay(int hLogin, const char *pDeviceID, int nChannelIndex, const char *pStartTime, const char *pEndTime, int nStartTimestamp, int nRecordType, int bIFrame, int bCenter, int *nTaskID, int dwTimeout, void *hPlayWnd)
{
    s_StoredFile *pFiles = NULL;
    int nCount = 0, nLength = 0, i, nResult = ListChannelRecordings(hLogin, pDeviceID, nChannelIndex, pStartTime, pEndTime, &pFiles, &nCount);
    if (nResult == 0) {
        nResult = StartTask(hLogin, KIND_REPLAY, pDeviceID, nTaskID, 0);
    }
    for (i = 0; nResult == 0 && i < nCount; i++) {
        char *pText = ReadStored(pDeviceID, pFiles[i].sName, &nLength);
        if (pText != NULL) {
            SendReplay(hLogin, REPLAY_DATA, pDeviceID, nChannelIndex, pText, nLength, i);
            free(pText);
        }
    }
    if (nResult == 0) {
        SendReplay(hLogin, REPLAY_END, pDeviceID, nChannelIndex, "", 0, nCount);
    }
    free(pFiles);
    return nResult;
}

int NV_Client_TimeRecordStopReplay(int hLogin, int nTaskID, int bStop)
{
    return FindOwnItem(nTaskID, KIND_REPLAY, hLogin) != NULL ? 0 : ERR_UNKNOWN_HANDLE;
}

int NV_Client_CloseTimeRecordReplay(int hLogin, int nTaskID)
{
    return EndTask(hLogin, nTaskID, KIND_REPLAY);
}

int NV_Client_TimeRecordDownload(int hLogin, const char *pDeviceID, int nChannelIndex, const char *pStartTime, const char *pEndTime, int nRecordType, int bIFrame, int bCenter, int *nTaskID, int dwTimeout, const char *pStoreFileName)
{
    s_StoredFile *pFiles = NULL;
    int nCount = 0, nResult = ListChannelRecordings(hLogin, pDeviceID, nChannelIndex, pStartTime, pEndTime, &pFiles, &nCount);
    if (nResult == 0) {
        nResult = CopyStored(hLogin, pDeviceID, pFiles, nCount, 0, pStoreFileName);
    }
    free(pFiles);
    return nResult == 0 ? StartTask(hLogin, KIND_TIME_DOWNLOAD, pDeviceID, nTaskID, 1) : nResult;
}

int NV_Client_CancelTimeRecordDownload(int hLogin, int nTaskID)
{
    return EndTask(hLogin, nTaskID, KIND_TIME_DOWNLOAD);
}

int NV_Client_OperationDatabaseByCallBack(int hLogin, const char *pSql, unsigned char resver1)
{
    char sPath[PATH_SIZE], sCount[32];
    s_RowContext rows = { hLogin, 0 };
    sqlite3 *pDatabase = NULL;
    int nResult = LoginError(hLogin);
    if (nResult != 0) {
        return nResult;
    }
    if (pSql == NULL || sqlite3_open(ServerPath(sPath, "server.db"), &pDatabase) != SQLITE_OK || sqlite3_exec(pDatabase, pSql, SendRow, &rows, NULL) != SQLITE_OK) {
        nResult = ERR_DATABASE;
    }
    sqlite3_close(pDatabase);
    if (nResult == 0) {
        snprintf(sCount, sizeof(sCount), "%d", rows.nRows);
        SendData(hLogin, "", NO_CHANNEL, DATA_DATABASE_FINISHED, sCount, (int)strlen(sCount));
    }
    return nResult;
}
