/*
 * Checks the LED protocol calls, which need no login: the size query, building a text program
 * frame, refusing bad fields, checking a device answer, and how Release disables these calls.
 * TextProgram makes a valid text program for any text. CreatePackage sizes the buffer from the
 * size query and checks that a successful build reports the frame's real length.
 */
using System.Runtime.InteropServices;
using System.Text;
using Communicate;
using Xunit;

namespace Communicate.Tests {
    public class LEDProtocolTests : TransceiverTestBase {
        private const MVS_LEDProtocol_ProtocolType KDR = MVS_LEDProtocol_ProtocolType.MVS_LEDProtocol_ProtocolType_KDR_HL201;

        private static s_MVS_LEDProtocol_Data TextProgram(string sText)
        {
            // nSize must be the marshalled size of the structure and nTextLength the text's
            // length; LEDCreateDataPackageRefusesBadFields breaks these in turn.
            return new s_MVS_LEDProtocol_Data {
                nSize = Marshal.SizeOf(typeof(s_MVS_LEDProtocol_Data)),
                nAddress = 1,
                nProgramID = 1,
                nActionType = (int)MVS_LEDProtocol_ActionType.MVS_LEDProtocol_ActionType_Program_Make_Text,
                nEffectType = (int)s_MVS_LEDProtocol_LEDSGE.Move_Left,
                nSpeed = 3,
                nStay = 5,
                nTextLength = sText.Length,
                pText = sText
            };
        }

        private bool CreatePackage(s_MVS_LEDProtocol_Data data, out string sFrame)
        {
            int nMaxProtocolLength = 0, nMaxTextLength = 0;
            _transceiver.LEDGetProtocolLenght(KDR, ref nMaxProtocolLength, ref nMaxTextLength);
            var sbProtocol = new StringBuilder(nMaxProtocolLength);
            // nProtocolLength goes in as the buffer's capacity and comes back as the frame length.
            int nProtocolLength = nMaxProtocolLength;
            bool bResult = _transceiver.LEDCreateDataPackage(KDR, ref data, sbProtocol, ref nProtocolLength);
            sFrame = sbProtocol.ToString();
            if (bResult) {
                Assert.Equal(nProtocolLength, sFrame.Length);
            }
            return bResult;
        }

        [Fact]
        public void ReleaseTearsBothLibrariesDownUntilANewInstance()
        {
            int nMaxProtocolLength = 0, nMaxTextLength = 0;
            DataTransceiver.SetProtocal(1);
            Assert.True(_transceiver.LEDGetProtocolLenght(KDR, ref nMaxProtocolLength, ref nMaxTextLength));
            Assert.True(nMaxTextLength > 0 && nMaxProtocolLength > nMaxTextLength);

            // After Release the existing instance fails the size query, and LEDCheckAnswer answers
            // -1 even for a good answer. A new instance makes the calls work again.
            DataTransceiver.Release();
            Assert.False(_transceiver.LEDGetProtocolLenght(KDR, ref nMaxProtocolLength, ref nMaxTextLength));
            Assert.Equal(-1, _transceiver.LEDCheckAnswer(KDR, System.IntPtr.Zero, 0, new byte[] { 0xA5, 1, 0, 0, 0x5A }, 5));

            var transceiverNew = CreateTransceiver();
            Assert.True(transceiverNew.LEDGetProtocolLenght(KDR, ref nMaxProtocolLength, ref nMaxTextLength));
        }

        [Fact]
        public void LEDCreateDataPackageWritesTheTextProgramFrame()
        {
            string sFrame;
            Assert.True(CreatePackage(TextProgram("HELLO"), out sFrame));
            // Start mark, nine int fields, the text, a checksum and the end mark, in hex.
            Assert.Equal(2 * (1 + 9 * 4 + 5 + 2), sFrame.Length);
            // For "HELLO" the frame is 1 + 36 + 5 + 2 = 44 bytes, or 88 hex characters. After the
            // A5 mark comes an int field equal to 1 written little-endian as 01000000, and the
            // text appears as its ASCII hex 48454C4C4F.
            Assert.StartsWith("A501000000", sFrame);
            Assert.Contains("48454C4C4F", sFrame);
            Assert.EndsWith("5A", sFrame);
        }

        [Fact]
        public void LEDCreateDataPackageRefusesBadFields()
        {
            string sFrame;
            // Each copy breaks one field: nSize 40 instead of the marshalled size, an effect one
            // past SinglePage_Static, a text length of 6 for five characters, and the Empty
            // action.
            var dataWrongSize = TextProgram("HELLO");
            dataWrongSize.nSize = 40;
            var dataEffectPastLast = TextProgram("HELLO");
            dataEffectPastLast.nEffectType = (int)s_MVS_LEDProtocol_LEDSGE.SinglePage_Static + 1;
            var dataTextTooLong = TextProgram("HELLO");
            dataTextTooLong.nTextLength = 6;
            var dataEmptyAction = TextProgram("HELLO");
            dataEmptyAction.nActionType = (int)MVS_LEDProtocol_ActionType.MVS_LEDProtocol_ActionType_Empty;

            Assert.False(CreatePackage(dataWrongSize, out sFrame));
            Assert.False(CreatePackage(dataEffectPastLast, out sFrame));
            Assert.False(CreatePackage(dataTextTooLong, out sFrame));
            Assert.False(CreatePackage(dataEmptyAction, out sFrame));
        }

        [Fact]
        public void LEDCheckAnswerAcceptsOnlyAWellFormedSuccess()
        {
            // A good answer is start mark A5, length 1, status 0, checksum 0 and end mark 5A.
            Assert.Equal(0, _transceiver.LEDCheckAnswer(KDR, System.IntPtr.Zero, 0, new byte[] { 0xA5, 1, 0, 0, 0x5A }, 5));
            // A broken checksum, a broken end mark, a length that disagrees, a failing status.
            Assert.NotEqual(0, _transceiver.LEDCheckAnswer(KDR, System.IntPtr.Zero, 0, new byte[] { 0xA5, 1, 0, 1, 0x5A }, 5));
            Assert.NotEqual(0, _transceiver.LEDCheckAnswer(KDR, System.IntPtr.Zero, 0, new byte[] { 0xA5, 1, 0, 0, 0x00 }, 5));
            Assert.NotEqual(0, _transceiver.LEDCheckAnswer(KDR, System.IntPtr.Zero, 0, new byte[] { 0xA5, 2, 0, 0, 0x5A }, 5));
            // The status and checksum bytes both become 1 here, so this case rejects the failing
            // status rather than the checksum.
            Assert.NotEqual(0, _transceiver.LEDCheckAnswer(KDR, System.IntPtr.Zero, 0, new byte[] { 0xA5, 1, 1, 1, 0x5A }, 5));
        }
    }
}
