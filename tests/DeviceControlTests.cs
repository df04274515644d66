using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Affirma.ThreeSharp;
using Affirma.ThreeSharp.Model;
using Affirma.ThreeSharp.Query;
using WelsaRa.Common;
using WelsaRa.Common.Enums;
using WelsaRa.Common.Utilities;
using WelsaRa.Model;
using WelsaRa.Queue;
using Xunit;

namespace WelsaRa.Tests
{
    /// <summary>The service drives a signed-in client through its device control queue.</summary>
    public class DeviceControlTests : TestSetup
    {
        /// <summary>
        /// A signed-in client plus the three queues that a queueNames message hands to it.
        /// </summary>
        private class Session : IDisposable
        {
            public DesktopTests.Client Client;
            public Dictionary<QueueType, string> Names;
            public ServerRequestQueue Requests;
            public ServerResponseQueue Responses;
            public iTunesPlaylistUpdateQueue Updates;
            public List<ServerResponseItem> Received = new List<ServerResponseItem>();
            public string Folder = PlaylistAndQueueTests.NewFolder();
            /// <summary>
            /// Numbers transactions per session: the constructor's queueNames message is "t-1" and
            /// the first test message is "t-2".
            /// </summary>
            private int m_transaction;

            public Session(string library)
            {
                Client = DesktopTests.SignedIn(library);
                Names = new Dictionary<QueueType, string> { { QueueType.serverRequest, Unique("r") }, { QueueType.serverResponse, Unique("s") }, { QueueType.iTunesUpdate, Unique("u") } };
                // The response queue stays in place because the test reads the client's answers
                // from it.
                Responses = new ServerResponseQueue(Names[QueueType.serverResponse]);
                Requests = new ServerRequestQueue(Names[QueueType.serverRequest]);
                Updates = new iTunesPlaylistUpdateQueue(Names[QueueType.iTunesUpdate]);
                // Gone again, so only the client can open them.
                Assert.True(Requests.DeleteQueue() && Updates.DeleteQueue());
                // No other control message is sent before queueNames is answered with receiptOK.
                Assert.Equal(ServerResponseType.receiptOK, Send(new DeviceControlItem { ControlMessageType = ControlMessageType.queueNames, QueueNames = Names }).ServerResponseType);
            }

            public string Post(DeviceControlItem message)
            {
                // Stamped with the client's own token, since a message with another token is
                // dropped without an answer.
                message.SessionToken = Client.SessionToken;
                message.TransactionID = "t-" + (++m_transaction);
                Assert.True(Client.DeviceControl.AddMessage(message));
                return message.TransactionID;
            }

            public ServerResponseItem Send(DeviceControlItem message)
            {
                return Answer(Post(message));
            }

            public ServerResponseItem Answer(string transactionID)
            {
                return DesktopTests.Until(() =>
                {
                    // Everything read is kept, so an answer fetched while waiting for another
                    // transaction is still found later.
                    Received.AddRange(Responses.GetMessages());
                    return Received.FirstOrDefault(r => r.TransactionID == transactionID);
                });
            }

            public string File(string name, string content)
            {
                string path = Path.Combine(Folder, name);
                System.IO.File.WriteAllText(path, content);
                return path;
            }

            public void Dispose()
            {
                Client.Dispose();
            }
        }

        /// <summary>
        /// Control messages carry paths encoded; the encoded form contains no '.'.
        /// </summary>
        private static WelsaRaString Encoded(string path)
        {
            return new WelsaRaString(Utility.EncodeFilePath(path));
        }

        private static string Library()
        {
            return PlaylistAndQueueTests.WriteLibrary(PlaylistAndQueueTests.NewFolder());
        }

        [Fact]
        public void QueueNamesOpenTheNamedQueues()
        {
            using (Session session = new Session(Library()))
            {
                Assert.True(session.Requests.IsQueueCreated);
                Assert.True(session.Updates.IsQueueCreated);
            }
        }

        [Fact]
        public void UploadPermissionDependsOnFileAndLoad()
        {
            using (Session session = new Session(Library()))
            {
                string path = session.File("song.mp3", "some music");
                // An existing file whose MD5 differs from the request's is reported as exists,
                // with its size and current hash. "some music" is 10 bytes.
                ServerResponseItem exists = session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.fileUploadRequest, FilePath = Encoded(path), FileMD5 = "old" });
                Assert.Equal(ServerResponseType.fileUploadResponse, exists.ServerResponseType);
                Assert.Equal(FileUploadStatus.exists, exists.FileUploadStatus);
                Assert.Equal(10, exists.FileSize);
                Assert.Equal(Encryption.CalculateMD5Hash(File.OpenRead(path)), exists.FileMD5);

                Assert.Equal(FileUploadStatus.failed, session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.fileUploadRequest, FilePath = Encoded(path + ".missing") }).FileUploadStatus);

                // The first request and these nine make ten; the eleventh answers busy.
                for (int i = 1; i < 10; i++)
                {
                    session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.fileUploadRequest, FilePath = Encoded(session.File("song" + i + ".mp3", "x" + i)), FileMD5 = "old" });
                }
                Assert.Equal(FileUploadStatus.busy, session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.fileUploadRequest, FilePath = Encoded(session.File("one-more.mp3", "y")), FileMD5 = "old" }).FileUploadStatus);
            }
        }

        [Fact]
        public void UploadGoesToS3AndIsReported()
        {
            using (Session session = new Session(Library()))
            {
                string path = session.File("upload.mp3", "uploaded music");
                // 14 is the byte length of "uploaded music".
                ServerResponseItem done = session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.uploadRequest, FilePath = Encoded(path), S3Bucket = "welsara-uploads", S3Key = "fb/upload.mp3" });
                Assert.Equal(ServerResponseType.uploadResponse, done.ServerResponseType);
                Assert.Equal(UploadStatus.OK, done.UploadStatus);
                Assert.Equal(14, done.FileSize);

                ObjectGetResponse stored = new ThreeSharpQuery(new ThreeSharpConfig()).ObjectGet(new ObjectGetRequest("welsara-uploads", "fb/upload.mp3"));
                stored.SetStringResponse();
                Assert.Equal("uploaded music", stored.StringResponse);
                List<MessageManagerNotificationType> seen = session.Client.Observer.Events.Select(e => e.NotificationType).ToList();
                Assert.True(seen.IndexOf(MessageManagerNotificationType.uploadFileStarted) < seen.IndexOf(MessageManagerNotificationType.uploadFileComplete));
                // Without this, a missing uploadFileStarted (-1) would pass the ordering check
                // above.
                Assert.True(seen.IndexOf(MessageManagerNotificationType.uploadFileStarted) >= 0);

                // Uppercase letters and underscores are not allowed in S3 bucket names, so this
                // upload cannot succeed.
                ServerResponseItem failed = session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.uploadRequest, FilePath = Encoded(path), S3Bucket = "No_Such_Bucket", S3Key = "k" });
                Assert.Equal(UploadStatus.failed, failed.UploadStatus);
                Assert.NotNull(session.Client.Observer.WaitFor(MessageManagerNotificationType.uploadFileFailed));
            }
        }

        [Fact]
        public void DownloadFillsTheHiddenFileFromItsOffset()
        {
            using (Session session = new Session(Library()))
            {
                string source = session.File("source.bin", "0123456789");
                string target = Path.Combine(session.Folder, "target.mp3");
                // The download writes into the hidden copy, a dot plus the target name, not into
                // the target itself.
                File.WriteAllText(Path.Combine(session.Folder, ".target.mp3"), "abcdefghijklmno");

                ServerResponseItem complete = session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.downloadRequest, FilePath = Encoded(target), URL = new Uri(source).AbsoluteUri, DownloadOffset = 3, DownloadSize = 10 });
                Assert.Equal(ServerResponseType.downloadResponse, complete.ServerResponseType);
                Assert.Equal(DownloadStatus.complete, complete.DownloadStatus);
                Assert.Equal(10, complete.FileSize);
                // Ten source bytes overwrite positions 3 to 12 of the 15-character file: "abc" +
                // "0123456789" + "no".
                Assert.Equal("abc0123456789no", File.ReadAllText(Path.Combine(session.Folder, ".target.mp3")));

                // DownloadSize caps the bytes taken from the source: only "0123" is written, at
                // positions 1 to 4, which gives "a" + "0123" + "23456789no".
                ServerResponseItem limited = session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.downloadRequest, FilePath = Encoded(target), URL = new Uri(source).AbsoluteUri, DownloadOffset = 1, DownloadSize = 4 });
                Assert.Equal(DownloadStatus.complete, limited.DownloadStatus);
                Assert.Equal("a012323456789no", File.ReadAllText(Path.Combine(session.Folder, ".target.mp3")));

                // Asking for 15 bytes from a 10-byte source answers partial with FileSize 10.
                ServerResponseItem partial = session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.downloadRequest, FilePath = Encoded(target), URL = new Uri(source).AbsoluteUri, DownloadOffset = 0, DownloadSize = 15 });
                Assert.Equal(DownloadStatus.partial, partial.DownloadStatus);
                Assert.Equal(10, partial.FileSize);
            }
        }

        [Fact]
        public void DownloadPermissionAndDeleteWithoutDiskQuery()
        {
            using (Session session = new Session(Library()))
            {
                string path = session.File("have.mp3", "already here");
                // A matching MD5 answers OK; hashing the string equals hashing the file's UTF-8
                // bytes.
                ServerResponseItem same = session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.fileDownloadRequest, FilePath = Encoded(path), FileMD5 = Encryption.CalculateMD5Hash("already here") });
                Assert.Equal(ServerResponseType.fileDownloadResponse, same.ServerResponseType);
                Assert.Equal(FileDownloadResponse.OK, same.FileDownloadResponse);

                // The first request for a new file reads the free disk space; the second finds it downloading.
                string wanted = Path.Combine(session.Folder, "wanted.mp3");
                // Posted without waiting, because only the state it leaves behind is checked.
                session.Post(new DeviceControlItem { ControlMessageType = ControlMessageType.fileDownloadRequest, FilePath = Encoded(wanted), FileMD5 = "new", DownloadSize = 5 });
                // Waits until the client has taken the message off the queue, so the next request
                // is read after it.
                DesktopTests.Until(() => session.Client.DeviceControl.GetNumberOfMessages() == 0 ? wanted : null);
                Assert.Equal(FileDownloadResponse.inprogress, session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.fileDownloadRequest, FilePath = Encoded(wanted), FileMD5 = "new", DownloadSize = 5 }).FileDownloadResponse);
                // A file still downloading cannot be deleted.
                Assert.Equal(DeleteStatus.inprogress, session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.deleteFile, FilePath = Encoded(wanted) }).DeleteStatus);

                // Once its download has answered, the file is no longer in progress.
                session.File(".wanted.mp3", "-----");
                // The hidden file is pre-filled with five bytes to receive the five-byte source.
                session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.downloadRequest, FilePath = Encoded(wanted), URL = new Uri(session.File("wanted.bin", "12345")).AbsoluteUri, DownloadOffset = 0, DownloadSize = 5 });
                Assert.Equal(DeleteStatus.OK, session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.deleteFile, FilePath = Encoded(wanted) }).DeleteStatus);

                // A file with no download in progress is deleted from disk.
                ServerResponseItem deleted = session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.deleteFile, FilePath = Encoded(path) });
                Assert.Equal(ServerResponseType.deleteResponse, deleted.ServerResponseType);
                Assert.Equal(DeleteStatus.OK, deleted.DeleteStatus);
                Assert.False(File.Exists(path));
            }
        }

        [Fact]
        public void UpdatePlaylistsAsksForEachPlaylist()
        {
            using (Session session = new Session(Library()))
            {
                List<KeyValuePair<string, string>> playlists = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Focus", "F1"), new KeyValuePair<string, string>("Road Trip", "R1") };
                Assert.Equal(ServerResponseType.receiptOK, session.Send(new DeviceControlItem { ControlMessageType = ControlMessageType.updatePlaylists, PlaylistAndID = playlists }).ServerResponseType);

                List<ServerRequestItem> requests = new List<ServerRequestItem>();
                // Requests without playlists, such as the library preferences request sent after
                // sign-in, are skipped.
                DesktopTests.Until(() => { requests.AddRange(session.Requests.GetMessages().Where(r => r.PlaylistIDAndNames != null && r.PlaylistIDAndNames.Count > 0)); return requests.Count >= 2 ? requests : null; });
                Assert.All(requests, r => Assert.Equal(ServerRequestType.updatePreferencesRequest, r.ServerRequestType));
                // Each playlist goes out in its own request with a single pair. Requests may
                // arrive in any order, so they are sorted by name; the expected list is already in
                // that order.
                Assert.Equal(playlists, requests.Select(r => r.PlaylistIDAndNames.Single()).OrderBy(p => p.Key));
            }
        }

        [Fact]
        public void LibraryChangesGoOutAsPlaylistUpdates()
        {
            string folder = PlaylistAndQueueTests.NewFolder();
            string library = PlaylistAndQueueTests.WriteLibrary(folder, Tuple.Create("Renamed", "N1", new[] { 2 }), Tuple.Create("Gone", "X1", new[] { 4 }));
            using (Session session = new Session(library))
            {
                // The first request after queueNames reports the library path, encoded.
                ServerRequestItem preferences = DesktopTests.Until(() => session.Requests.GetMessages().FirstOrDefault());
                Assert.Equal(ServerRequestType.updatePreferencesRequest, preferences.ServerRequestType);
                Assert.Equal(library, Utility.DecodeFilePath(preferences.iTunesPath));
                Assert.NotNull(session.Client.Observer.WaitFor(MessageManagerNotificationType.libraryUpdated));

                Thread.Sleep(1500);
                // N1 is renamed and changed, X1 is dropped and A1 is added, which gives three
                // updates. Up to 90 s is allowed for them.
                PlaylistAndQueueTests.WriteLibrary(folder, Tuple.Create("Now Named", "N1", new[] { 2, 3 }), Tuple.Create("Added", "A1", new[] { 5, 1 }));

                List<iTunesPlaylistUpdateRequest> updates = new List<iTunesPlaylistUpdateRequest>();
                DesktopTests.Until(() => { updates.AddRange(session.Updates.GetMessages()); return updates.Count >= 3 ? updates : null; }, 90);
                // Tracks written as 5 and 1 are reported as P1, P5.
                Assert.Equal(new[] { "P1", "P5" }, updates.Single(u => u.UpdateType == PlaylistUpdateType.newPlaylist).TrackPersistentIDs);
                iTunesPlaylistUpdateRequest changed = updates.Single(u => u.UpdateType == PlaylistUpdateType.changedPlaylist);
                Assert.Equal("Now Named", changed.PlaylistName);
                Assert.Equal(new[] { "P2", "P3" }, changed.TrackPersistentIDs);
                Assert.Equal("X1", updates.Single(u => u.UpdateType == PlaylistUpdateType.removePlaylist).PlaylistPersistentID);
                Assert.Equal(session.Client.SessionToken, changed.SessionToken);
            }
        }
    }
}
