/*
 * Tests the stored file calls against files the constructor writes into the D001 folder:
 * recordings, GPS tracks and pictures, each named by a timestamp and, except for tracks, a
 * channel. Each search delivers one item per matching file in time order, then a kind 6 item with
 * the count. Downloads copy a file to a local path and raise event 3 with the task ID. The
 * constructor logs in before every test.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Communicate;
using Xunit;

namespace Communicate.Tests {
    public class StoredFileTests : TransceiverTestBase {
        /// <summary>
        /// Most searches here run from cnsStart to cnsEnd, a two-hour window, and files stamped
        /// outside it are left out.
        /// </summary>
        private const string cnsStart = "2026-12-13 08:00:00";
        private const string cnsEnd = "2026-12-13 10:00:00";

        public StoredFileTests()
        {
            string sDeviceDir = Path.Combine(_sServerDir, "D001");
            Directory.CreateDirectory(sDeviceDir);
            // Recordings and pictures are named timestamp_channel.ext and tracks timestamp.ext.
            // Each content is a short text, so item sizes are easy to check.
            var dictFiles = new Dictionary<string, string> {
                { "20261213090000_0.rec", "rec0900 ch0" },
                { "20261213080000_0.rec", "rec0800 ch0" },
                { "20261213093000_1.rec", "rec0930 ch1" },
                { "20261213120000_0.rec", "rec1200 ch0" },
                { "20261213083000.gps", "gps0830" },
                { "20261213150000.gps", "gps1500" },
                { "20261213084500_0.jpg", "jpg0845" },
                { "20261213160000_1.jpg", "jpg1600" }
            };
            foreach (var pair in dictFiles) {
                File.WriteAllText(Path.Combine(sDeviceDir, pair.Key), pair.Value);
            }
            Login();
        }

        [Fact]
        public void RecordingsAreFoundAndDownloaded()
        {
            int nQueryTaskId = 0, nTaskID = 0;
            Assert.True(_transceiver.FindVideoFile("D001", cnsStart, cnsEnd, "0,1", 0, true, ref nQueryTaskId));
            // The 12:00 recording falls outside the window and is left out. Each item ends with
            // the file size, 11 for "rec0900 ch0", and the final kind 6 item carries the count 3.
            Assert.Equal(new[] { "3 D001 0 20261213080000_0.rec 11", "3 D001 0 20261213090000_0.rec 11", "3 D001 1 20261213093000_1.rec 11", "6 D001 -1 3" }, _lstItems);
            Assert.True(_transceiver.CancelFindVedioFile(nQueryTaskId));
            _lstItems.Clear();
            // The channel list "1" keeps only the channel 1 recording.
            Assert.True(_transceiver.FindVideoFile("D001", cnsStart, cnsEnd, "1", 0, true, ref nQueryTaskId));
            Assert.Equal(new[] { "3 D001 1 20261213093000_1.rec 11", "6 D001 -1 1" }, _lstItems);

            string sSaveFile = Path.Combine(_sServerDir, "copy.rec");
            // The saved copy lacks the file's first three characters, matching the argument 3, and
            // the completion raises event 3 with the task ID.
            Assert.True(_transceiver.DownloadRemoteFile("D001", 11, sSaveFile, "20261213090000_0.rec", 3, ref nTaskID, true));
            Assert.Equal("0900 ch0", File.ReadAllText(sSaveFile));
            Assert.Contains("3 " + nTaskID, _lstEvents);
            Assert.True(_transceiver.CancelDownloadRemoteFile(nTaskID));
            Assert.Empty(_lstBoxTexts);

            // A recording that does not exist and a query ID that was never issued each fail with
            // one box.
            Assert.False(_transceiver.DownloadRemoteFile("D001", 11, sSaveFile, "20261213100000_0.rec", 0, ref nTaskID, true));
            Assert.False(_transceiver.CancelFindVedioFile(nQueryTaskId + 1000));
            Assert.Equal(2, _lstBoxTexts.Count);
        }

        [Fact]
        public void GpsTracksAreFoundAndDownloaded()
        {
            int nQueryTaskId = 0, nTaskID = 0;
            // The window keeps only the track stamped inside it, and track items carry channel -1.
            Assert.True(_transceiver.FindGpsTrackFile("D001", cnsStart, cnsEnd, 0, ref nQueryTaskId));
            Assert.Equal(new[] { "4 D001 -1 20261213083000.gps 7", "6 D001 -1 1" }, _lstItems);
            Assert.True(_transceiver.CancelFindGPSFile(nQueryTaskId));

            string sStoreFile = Path.Combine(_sServerDir, "track.gps");
            // A download names the file directly, so a track outside the search window is still
            // fetched.
            Assert.True(_transceiver.DownloadGpsTrackFile("D001", "20261213150000.gps", 0, sStoreFile, ref nTaskID));
            Assert.Equal("gps1500", File.ReadAllText(sStoreFile));
            Assert.True(_transceiver.CancelDownloadGpsTrackFile(nTaskID));
            Assert.Empty(_lstBoxTexts);
            // Cancelling the same download a second time fails with a box.
            Assert.False(_transceiver.CancelDownloadGpsTrackFile(nTaskID));
            Assert.Single(_lstBoxTexts);
        }

        [Fact]
        public void PicturesAreTakenFoundAndDownloaded()
        {
            long nTaskId = 0, nQueryTaskId = 0;
            int nTaskID = 0;
            string sPicture = Path.Combine(_sServerDir, "remote", "D002.bmp");
            // The missing remote folder is created and a BMP written. Channel 2 on the two-channel
            // D002 is refused.
            Assert.True(_transceiver.ImageRemoteCapture("D002", 1, sPicture, 0, 0, ref nTaskId));
            Assert.Equal("BM", Encoding.ASCII.GetString(File.ReadAllBytes(sPicture), 0, 2));
            Assert.False(_transceiver.ImageRemoteCapture("D002", 2, sPicture, 0, 0, ref nTaskId));
            InServerDir(() => Assert.True(_transceiver.ImageRemoteCapture("D002", 1, "bare.bmp", 0, 0, ref nTaskId)));
            Assert.True(File.Exists(Path.Combine(_sServerDir, "bare.bmp")));

            // Channel "0" matches only the channel 0 picture; the 16:00 picture is on channel 1.
            Assert.True(_transceiver.ImageFindRemoteFile("D001", cnsStart, "2026-12-13 16:00:00", "0", ref nQueryTaskId));
            Assert.Equal(new[] { "5 D001 0 20261213084500_0.jpg 7", "6 D001 -1 1" }, _lstItems);
            Assert.True(_transceiver.ImageCancelFindRemoteFile(nQueryTaskId));
            Assert.False(_transceiver.ImageCancelFindRemoteFile(nQueryTaskId));

            string sStoreFile = Path.Combine(_sServerDir, "image.jpg");
            Assert.Equal(0, _transceiver.ImageDownloadRemoteFile("D001", "20261213084500_0.jpg", 0, sStoreFile, ref nTaskID));
            Assert.Equal("jpg0845", File.ReadAllText(sStoreFile));
            Assert.Equal(0, _transceiver.ImageCancelDownloadRemoteFile(nTaskID));
            Assert.NotEqual(0, _transceiver.ImageDownloadRemoteFile("D001", "20261213084500_1.jpg", 0, sStoreFile, ref nTaskID));
            // Picture calls report failure without a box: the refused capture, the second cancel
            // and the download of a missing file all leave _lstBoxTexts empty.
            Assert.Empty(_lstBoxTexts);
        }

        [Fact]
        public void TimeRecordReplayDeliversTheChannelsRecordingsInTimeOrder()
        {
            var lstReplayed = new List<string>();
            // pDataBuffer is appended as text, and nQueue numbers the deliveries.
            _transceiver.OnTimeRecordReplayProc += (hLogin, nOperateType, nFrameType, pDeviceID, nChannelIndex, pDataBuffer, nBufferLenth, nQueue, nReserved1, nReserved2, dwUserData1, dwUserData2) => {
                lstReplayed.Add(nOperateType + " " + nQueue + " " + pDataBuffer);
            };
            int nTaskID = 0;
            Assert.True(_transceiver.TimeRecordReplay("D001", 0, cnsStart, cnsEnd, 0, 0, false, true, ref nTaskID, 1000, System.IntPtr.Zero));
            // Operate type 1 delivers each channel 0 recording inside the window in time order.
            // The closing type 2 delivery has queue 2 and empty data.
            Assert.Equal(new[] { "1 0 rec0800 ch0", "1 1 rec0900 ch0", "2 2 " }, lstReplayed);
            Assert.True(nTaskID > 0);
            Assert.True(_transceiver.TimeRecordStopReplay(nTaskID));
            Assert.True(_transceiver.CloseTimeRecordReplay(nTaskID));
            Assert.Empty(_lstBoxTexts);

            // Once stopped and closed the task can't be stopped again, and channel 1 has no
            // recording from 10:00 on, so both calls fail with a box.
            Assert.False(_transceiver.TimeRecordStopReplay(nTaskID));
            Assert.False(_transceiver.TimeRecordReplay("D001", 1, "2026-12-13 10:00:00", "2026-12-13 23:59:59", 0, 0, false, true, ref nTaskID, 1000, System.IntPtr.Zero));
            Assert.Equal(2, _lstBoxTexts.Count);
        }

        [Fact]
        public void TimeRecordDownloadJoinsTheRecordingsInTimeOrder()
        {
            int nTaskID = 0;
            string sStoreFile = Path.Combine(_sServerDir, "joined.rec");
            Assert.True(_transceiver.TimeRecordDownload("D001", 0, cnsStart, "2026-12-13 12:00:00", 0, false, true, ref nTaskID, 1000, sStoreFile));
            // The recording stamped exactly at the window's end is joined in, so the end bound is
            // inclusive. The contents are joined with nothing between them.
            Assert.Equal("rec0800 ch0rec0900 ch0rec1200 ch0", File.ReadAllText(sStoreFile));
            Assert.Contains("3 " + nTaskID, _lstEvents);
            Assert.True(_transceiver.TimeRecordStopDownload(nTaskID));
            Assert.Empty(_lstBoxTexts);
        }

        [Fact]
        public void OperationDBRunsTheSqlOnTheServersDatabase()
        {
            // OperationDB runs the SQL on the server's database and needs no stored files. The
            // Clear below keeps only what the SELECT delivers.
            Assert.True(_transceiver.OperationDB("CREATE TABLE vehicle (id INTEGER, plate TEXT)", 0));
            Assert.True(_transceiver.OperationDB("INSERT INTO vehicle VALUES (1, 'A123'), (2, NULL)", 0));
            _lstItems.Clear();
            Assert.True(_transceiver.OperationDB("SELECT id, plate FROM vehicle ORDER BY id", 0));
            // Each row is a kind 7 item with an empty device ID, hence two spaces, channel -1, and
            // its columns joined by a tab, with NULL giving an empty column. The kind 8 item
            // carries the row count 2.
            Assert.Equal(new[] { "7  -1 1\tA123", "7  -1 2\t", "8  -1 2" }, _lstItems);
            Assert.Empty(_lstBoxTexts);

            // SQL that fails shows one box.
            Assert.False(_transceiver.OperationDB("SELECT plate FROM missing_table", 0));
            Assert.Single(_lstBoxTexts);
        }
    }
}
