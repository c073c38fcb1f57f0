/*
 * Stand-in for MVS_LEDProtocol.dll, the library that builds and checks the frames of a KDR HL201
 * LED sign. It is not the sign's real protocol: it builds frames of its own plain layout from
 * s_MVS_LEDProtocol_Data and checks answers of the layout below, so that DataTransceiver's LED
 * calls run. It talks to no sign.
 *
 * Frame written by MVS_LEDProtocol_GetProtocol, as two uppercase hex characters a byte:
 *   0xA5, the nine int fields after nSize (4 bytes each, little endian), the nTextLength text
 *   bytes, a checksum (the sum of the bytes between the two marks, modulo 256), 0x5A.
 * Answer checked by MVS_LEDProtocol_CheckAnswer, as raw bytes:
 *   0xA5, N (the body's length, at least 1), the N body bytes (the first is the status: 0 is
 *   success), a checksum (the sum of the body bytes, modulo 256), 0x5A.
 *
 * Return codes (MVS_LEDProtocol_ErrorCode in src/CoreClient.cs):
 *   0x0000 Succeed, 0xF301 Uninitialize (a call before Initialize), 0xF302 InvalidParameter
 *   (a bad field, buffer or answer), 0xF3FE Unsupport (another protocol type, an unknown action
 *   or effect), 0xF3FF Unknow (the sign answered with a status other than 0).
 */
#include <stddef.h>
#include <string.h>

#define LED_SUCCEED 0
#define LED_UNINITIALIZE 0xF301
#define LED_INVALID_PARAMETER 0xF302
#define LED_UNSUPPORT 0xF3FE
#define LED_UNKNOW 0xF3FF

#define LED_PROTOCOL_KDR_HL201 1
#define LED_TEXT_SIZE 0x200
#define LED_MAX_TEXT (LED_TEXT_SIZE - 1)
#define LED_FIELD_COUNT 9
#define LED_MAX_FRAME_BYTES (1 + LED_FIELD_COUNT * 4 + LED_MAX_TEXT + 2)
#define LED_START_MARK 0xA5
#define LED_END_MARK 0x5A
#define LED_EFFECT_LAST 12

/* s_MVS_LEDProtocol_Data as marshalled: ten ints, then the text. */
typedef struct {
    int nSize;
    int nFields[LED_FIELD_COUNT];
    char pText[LED_TEXT_SIZE];
} s_LEDData;

/* Field indexes in nFields (nAddress is 0). */
#define LED_FIELD_ACTION 2
#define LED_FIELD_EFFECT 3
#define LED_FIELD_TEXT_LENGTH 8

static int g_bInitialized = 0;

/* The code for a call of this type now: Succeed, Uninitialize or Unsupport. */
static int CheckState(int nProtocolType)
{
    if (!g_bInitialized) {
        return LED_UNINITIALIZE;
    }
    return nProtocolType == LED_PROTOCOL_KDR_HL201 ? LED_SUCCEED : LED_UNSUPPORT;
}

static int IsKnownAction(int nActionType)
{
    return (nActionType >= 1 && nActionType <= 3) || (nActionType >= 0x1001 && nActionType <= 0x1005);
}

int MVS_LEDProtocol_Initialize(int nProtocolType, void *pReserved)
{
    if (nProtocolType != LED_PROTOCOL_KDR_HL201) {
        return LED_UNSUPPORT;
    }
    g_bInitialized = 1;
    return LED_SUCCEED;
}

int MVS_LEDProtocol_Uninitialize(int nProtocolType)
{
    int nResult = CheckState(nProtocolType);
    if (nResult == LED_SUCCEED) {
        g_bInitialized = 0;
    }
    return nResult;
}

int MVS_LEDProtocol_MaxLength(int nProtocolType, int *nMaxProtocolLength, int *nMaxTextLength)
{
    int nResult = CheckState(nProtocolType);
    if (nResult == LED_SUCCEED) {
        *nMaxProtocolLength = LED_MAX_FRAME_BYTES * 2;
        *nMaxTextLength = LED_MAX_TEXT;
    }
    return nResult;
}

int MVS_LEDProtocol_GetProtocol(int nProtocolType, s_LEDData *pOperate, char *pProtocol, int *nProtocolLength)
{
    static const char sHex[] = "0123456789ABCDEF";
    unsigned char pFrame[LED_MAX_FRAME_BYTES];
    int nResult = CheckState(nProtocolType);
    int nTextLength, nFrameLength = 0, i;
    unsigned int nSum = 0;
    if (nResult != LED_SUCCEED) {
        return nResult;
    }
    if (pOperate == NULL || pProtocol == NULL || nProtocolLength == NULL || pOperate->nSize != (int)sizeof(s_LEDData)) {
        return LED_INVALID_PARAMETER;
    }
    if (!IsKnownAction(pOperate->nFields[LED_FIELD_ACTION]) || pOperate->nFields[LED_FIELD_EFFECT] < 0 || pOperate->nFields[LED_FIELD_EFFECT] > LED_EFFECT_LAST) {
        return LED_UNSUPPORT;
    }
    nTextLength = pOperate->nFields[LED_FIELD_TEXT_LENGTH];
    if (nTextLength < 0 || nTextLength > (int)strnlen(pOperate->pText, LED_MAX_TEXT)) {
        return LED_INVALID_PARAMETER;
    }
    pFrame[nFrameLength++] = LED_START_MARK;
    for (i = 0; i < LED_FIELD_COUNT; i++) {
        unsigned int nValue = (unsigned int)pOperate->nFields[i];
        pFrame[nFrameLength++] = nValue & 0xFF;
        pFrame[nFrameLength++] = (nValue >> 8) & 0xFF;
        pFrame[nFrameLength++] = (nValue >> 16) & 0xFF;
        pFrame[nFrameLength++] = (nValue >> 24) & 0xFF;
    }
    memcpy(pFrame + nFrameLength, pOperate->pText, nTextLength);
    nFrameLength += nTextLength;
    for (i = 1; i < nFrameLength; i++) {
        nSum += pFrame[i];
    }
    pFrame[nFrameLength++] = nSum & 0xFF;
    pFrame[nFrameLength++] = LED_END_MARK;
    /* The caller's buffer holds *nProtocolLength characters and a terminator, as a StringBuilder's does. */
    if (*nProtocolLength < nFrameLength * 2) {
        return LED_INVALID_PARAMETER;
    }
    for (i = 0; i < nFrameLength; i++) {
        pProtocol[i * 2] = sHex[pFrame[i] >> 4];
        pProtocol[i * 2 + 1] = sHex[pFrame[i] & 0x0F];
    }
    pProtocol[nFrameLength * 2] = '\0';
    *nProtocolLength = nFrameLength * 2;
    return LED_SUCCEED;
}

int MVS_LEDProtocol_CheckAnswer(int nProtocolType, const unsigned char *pRequireProtocol, int nRequireProtocolLength, const unsigned char *pAnswerProtocol, int nAnswerProtocolLength)
{
    int nResult = CheckState(nProtocolType);
    int nBodyLength, i;
    unsigned int nSum = 0;
    if (nResult != LED_SUCCEED) {
        return nResult;
    }
    if (pAnswerProtocol == NULL || nAnswerProtocolLength < 5) {
        return LED_INVALID_PARAMETER;
    }
    nBodyLength = pAnswerProtocol[1];
    if (pAnswerProtocol[0] != LED_START_MARK || nBodyLength < 1 || nBodyLength + 4 != nAnswerProtocolLength || pAnswerProtocol[nAnswerProtocolLength - 1] != LED_END_MARK) {
        return LED_INVALID_PARAMETER;
    }
    for (i = 0; i < nBodyLength; i++) {
        nSum += pAnswerProtocol[2 + i];
    }
    if ((nSum & 0xFF) != pAnswerProtocol[2 + nBodyLength]) {
        return LED_INVALID_PARAMETER;
    }
    return pAnswerProtocol[2] == 0 ? LED_SUCCEED : LED_UNKNOW;
}
