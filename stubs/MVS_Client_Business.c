/*
 * Stand-in for MVS_Client_Business.dll, the client of a video surveillance platform whose server
 * commands the devices in vehicles. It is not that client: it reaches no server and no device, and
 * it has no network, threads, video or sound. It keeps the client's state (initialization, the
 * protocol type) so that DataTransceiver's calls run.
 *
 * Error codes (nonzero answers): 0x01 not initialized.
 */

static int g_bInitialized = 0;
static int g_nProtocolType = 0;

int NV_Client_InitializeEx(int nSendBufLen, int nRecvBufLen, int bReceivedTimeoutControl, int nReceivedTimeOutMilliSecond, int bSendHeartBeat, int nHeartBeatInterval)
{
    g_bInitialized = 1;
    return 0;
}

int NV_Client_Uninitialize(void)
{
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
