/*
 * Runs a polling worker thread that connects the desktop client to the server through message
 * queues and a storage service. Authentication calls from any thread are queued in a list that
 * each Run pass drains; their requests go to an authentication request queue, and replies come
 * back on a per-client response queue. A successful login opens a device-control queue. Its
 * messages drive file checks, uploads and downloads run on two worker pools, deletes, playlist
 * selection and the creation of the server request, response and iTunes update queues. Timers
 * throttle upload speed, pause polling of an empty control queue and report authentication
 * timeouts. The iTunes library file is watched and its playlist changes are sent out, and
 * registered observers receive every notification as a MessageManagerEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using Affirma.ThreeSharp.Query;
using Amazon;
using Amazon.SQS;
using WelsaRa.Common;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Enums;
using WelsaRa.Common.Interfaces;
using WelsaRa.Common.Utilities;
using WelsaRa.Forms;
using WelsaRa.Model;
using WelsaRa.Playlist;
using WelsaRa.Queue;
using System.Net.NetworkInformation;

namespace WelsaRa.WindowsDesktop
{
    public class MessageManager : WelsaRaThread, IObservable, IObserver
    {
        /// <summary>
        /// Updated when authentication or device-control messages are read, and when a response is
        /// queued successfully; the counters accumulate for the life of the object.
        /// </summary>
        public DateTime LastMessageReceived { get; private set; }
        public DateTime LastMessageSent { get; private set; }
        public int MessagesReceived { get; private set; }
        public int MessagesSent { get; private set; }
        /// <summary>
        /// Observers are keyed by themselves, so Hashtable.Add throws ArgumentException if the same
        /// observer registers twice.
        /// </summary>
        private Hashtable m_observerCollection = new Hashtable();

        /// <summary>
        /// Maps a file path string to the number of upload parts still running for it.
        /// FileUploadRequest reserves a path at 0, each uploadRequest adds one, and each upload
        /// result removes one; the entry is deleted when the count returns to 0.
        /// </summary>
        private Dictionary<string, int> m_uploadsInProgress = new Dictionary<string, int>();
        /// <summary>
        /// A single-count semaphore used as a mutex around the dictionary, which is touched by the
        /// worker thread. Unlike lock, it is not re-entrant, so no guarded block here calls another
        /// guarded method.
        /// </summary>
        private System.Threading.Semaphore m_uploadsInProgressSemaphore = new Semaphore(1, 1);

        /// <summary>
        /// Download counterpart of m_uploadsInProgress. FileDownloadRequest reserves a path at 0,
        /// DownloadFile adds one per part, and download results remove one per part; the path is
        /// removed when the count reaches 0.
        /// </summary>
        private Dictionary<string, int> m_downloadsInProgress = new Dictionary<string, int>();
        private System.Threading.Semaphore m_downloadsInProgressSemaphore = new Semaphore(1, 1);

        /// <summary>
        /// Requests waiting for a reply, keyed by their Name. HandleAuthenticationResponse looks a
        /// reply up by RequestedMessageID, and the entry is removed when it is found.
        /// </summary>
        private Dictionary<string, WelsaRaItem> m_messageRequests = new Dictionary<string, WelsaRaItem>();
        private System.Threading.Semaphore m_messageRequestsSemaphore = new Semaphore(1, 1);

        /// <summary>
        /// A deferred authentication operation and its arguments. Public callers queue them so that
        /// all queue traffic for authentication happens on the worker thread inside Run.
        /// </summary>
        private delegate void AuthEvent(AuthInfo authInfo);
        private class AuthInfo
        {
            public string SubscriberName { get; set; }
            public string FacebookID { get; set; }
            public string AccessToken { get; set; }
            public string DeviceID { get; set; }
            public string SessionToken { get; set; }
            public YesNo OptIn { get; set; }
        }

        /// <summary>
        /// Pending operations in arrival order. DequeueAuthEvents replaces the whole list rather
        /// than clearing it.
        /// </summary>
        private List<KeyValuePair<AuthEvent, AuthInfo>> m_authEvents = new List<KeyValuePair<AuthEvent, AuthInfo>>();
        private System.Threading.Semaphore m_authEventSemaphore = new Semaphore(1, 1);

        /// <summary>
        /// A one-shot countdown started with each authentication request. If no reply stops it in
        /// time, observers receive authTimeOut.
        /// </summary>
        private System.Timers.Timer m_authenticationTimer = new System.Timers.Timer();

        /// <summary>
        /// Repeats every UPLOAD_BANDWIDTH_TIMER seconds to measure the upload rate and adjust
        /// m_uploadDelay.
        /// </summary>
        private System.Timers.Timer m_uploadTimer = new System.Timers.Timer();

        /// <summary>
        /// Both pools return ServerResponseItem results, which DequeueFileWorkResults collects and
        /// forwards on each Run pass.
        /// </summary>
        private WelsaRa.Common.WorkerPool<ServerResponseItem> m_fileUploadWorker;
        private WelsaRa.Common.WorkerPool<ServerResponseItem> m_fileDownloadWorker;
        private WelsaRaFileOperations<DeviceProfileItem> m_deviceProfileFile = new WelsaRaFileOperations<DeviceProfileItem>();

        /// <summary>
        /// Shared with every upload work item. Its running byte total is sampled by
        /// m_uploadTimer_Elapsed.
        /// </summary>
        public Affirma.ThreeSharp.Query.ThreeSharpQuery m_threeSharpQuery;

        /// <summary>
        /// The total reported by m_threeSharpQuery at the previous bandwidth sample.
        /// </summary>
        private long m_uploadedBytes;
        /// <summary>
        /// FileSize of the results collected since the previous bandwidth sample; the sample adds
        /// it in and then resets it to 0.
        /// </summary>
        private long m_completedUploadBytes;

        private iTunesPlaylistManager m_iTunesManager = new iTunesPlaylistManager();

        private string m_sessionToken = string.Empty;
        private string m_deviceID = string.Empty;
        private string m_deviceSignature = string.Empty;
        private string m_facebookID = string.Empty;

        /// <summary>
        /// Current delay handed to running upload work items. It moves in steps of
        /// m_uploadDelayIncrement and is capped at MAX_UPLOAD_DELAY.
        /// </summary>
        private int m_uploadDelay = 0;
        private int m_uploadDelayIncrement = 10;
        /// <summary>
        /// Counts granted upload slots and queued parts. FileUploadRequest compares it with
        /// MAX_FILE_UPLOAD_REQUESTS to answer busy.
        /// </summary>
        private int m_activeUploadRequests = 0;

        /// <summary>
        /// Full path of the iTunes library XML file, or empty until one is found or loaded from the
        /// device profile.
        /// </summary>
        private string m_iTunesPath = string.Empty;
        /// <summary>
        /// Folder under local application data where the last stored playlist snapshot is kept, to
        /// be compared with the live library.
        /// </summary>
        private string m_iTunesControlledPath = string.Empty;
        private DeviceControlQueue m_deviceControlQueue;
        private AuthenticationRequestQueue m_authenticationRequestQueue = new AuthenticationRequestQueue();
        private ServerRequestQueue m_serverRequestQueue;
        private ServerResponseQueue m_serverResponseQueue;
        private iTunesPlaylistUpdateQueue m_itunesUpdateQueue;
        /// <summary>
        /// Set only by a login authOK reply and cleared by Logoff. It gates preference sends,
        /// iTunes checks and the 2-second sleep in Run.
        /// </summary>
        private bool m_authenticated = false;
        private System.Timers.Timer m_deviceControlTimer = new System.Timers.Timer();
        /// <summary>
        /// Consecutive empty reads of the device-control queue. Reaching MAX_EMPTY_QUEUE_POLLS
        /// stops polling until m_deviceControlTimer resets it.
        /// </summary>
        private int m_pollsWithoutMessages = 0;

        /// <summary>
        /// MinValue makes the first preference update due as soon as the server request queue
        /// exists.
        /// </summary>
        private DateTime m_nextPreferenceUpdate = DateTime.MinValue;
        private DateTime m_nextiTunesUpdateCheck = DateTime.MinValue;
        /// <summary>
        /// Set to MaxValue in the constructor so that no file write counts as a change until
        /// UpdatePreferences records the current time.
        /// </summary>
        private DateTime m_lastiTunesFileChange = DateTime.MinValue;
        /// <summary>
        /// Set when a newer write time is seen. The library update runs on a later check that finds
        /// no further write, so a file still being written is not read mid-change.
        /// </summary>
        private bool m_updateiTunes = false;

        /// <summary>
        /// Generated once per authentication round as "authResponse-" plus a GUID, and discarded
        /// after login succeeds.
        /// </summary>
        private string m_authenticationResponseQueueName = string.Empty;
        private AuthenticationResponseQueue m_authenticationResponseQueue;
        
        /// <summary>
        /// Builds the upload pool with 10 workers and the download pool sized by
        /// MAX_DOWNLOAD_POOL_SIZE. Both must exist before Run or EndRun read their results.
        /// </summary>
        protected void CreateWorkerThreads()
        {
            m_fileUploadWorker = new WorkerPool<ServerResponseItem>(10, true, "FileUpload");
            m_fileDownloadWorker = new WorkerPool<ServerResponseItem>(Constants.MAX_DOWNLOAD_POOL_SIZE, true, "FileDownload");
        }

        #region Constructors

        /// <summary>
        /// Configures the storage client from the keys returned by AwsKeys over a secure
        /// connection, and wires the three timers. It then restores the device ID, signature and
        /// iTunes path from the saved profile. Without a profile, the signature is the MAC address
        /// with colons turned into dashes, or a new GUID if no MAC address is returned;
        /// WriteDeviceProfile later saves it.
        /// </summary>
        public MessageManager()
            : base("ServerMessageManager", 500)
        {
            CreateWorkerThreads();

            AwsKeysItem awsKeysItem = AwsKeys.GetKeys();

            Affirma.ThreeSharp.ThreeSharpConfig config = new Affirma.ThreeSharp.ThreeSharpConfig();
            config.AwsAccessKeyID = awsKeysItem.GetAwsKey();
            config.AwsSecretAccessKey = awsKeysItem.GetAwsSecretKey();
            config.IsSecure = true;
            config.ServiceType = Affirma.ThreeSharp.ThreeSharpServiceType.AmazonS3;
            config.ConnectionLimit = 20;

            m_threeSharpQuery = new Affirma.ThreeSharp.Query.ThreeSharpQuery(config);

            // One-shot: each elapse only resets the empty-poll count, and DequeueDeviceControl
            // starts it again when needed.
            m_deviceControlTimer.AutoReset = false;
            m_deviceControlTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_deviceControlTimer_Elapsed);

            m_authenticationTimer.AutoReset = false;
            m_authenticationTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_authenticationTimer_Elapsed);

            m_uploadTimer.AutoReset = true;
            m_uploadTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_uploadTimer_Elapsed);
            m_uploadTimer.Interval = Constants.UPLOAD_BANDWIDTH_TIMER * 1000;

            DeviceProfileItem deviceProfile =  LoadDeviceProfile();

            if (deviceProfile != null)
            {
                m_deviceID = deviceProfile.DeviceName;
                m_deviceSignature = deviceProfile.DeviceSignature;
                m_iTunesPath = deviceProfile.iTunesPath.ToString();
            }
            else
            {
                m_deviceSignature = Network.GetMACAddress().Replace(':', '-');

                if (string.IsNullOrEmpty(m_deviceSignature))
                {
                    m_deviceSignature = Guid.NewGuid().ToString();
                }
            }

            // Bandwidth sampling begins at construction, before any authentication.
            m_uploadTimer.Start();
            m_lastiTunesFileChange = DateTime.MaxValue;

            // The same WelsaRa folder under local application data that holds welsara.device.cfg.
            m_iTunesControlledPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            m_iTunesControlledPath = Path.Combine(m_iTunesControlledPath, "WelsaRa");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Recreates the authentication request queue if it is missing before starting the thread,
        /// because every authentication path sends through it.
        /// </summary>
        public override void Start()
        {
            if (m_authenticationRequestQueue == null)
            {
                m_authenticationRequestQueue = new AuthenticationRequestQueue();
            }
            base.Start();
        }

        /// <summary>
        /// Called through Notify for the new-subscriber window. It queues a login when a device ID
        /// is already known, and otherwise a device registration.
        /// </summary>
        public void AddNewSubscriber(NewSubscriberWindowInfo newSubscriberInfo)
        {
            AuthInfo authInfo = new AuthInfo();
            authInfo.FacebookID = newSubscriberInfo.FacebookID;
            authInfo.AccessToken = newSubscriberInfo.AccessToken;
            authInfo.OptIn = newSubscriberInfo.OptIn;

            // DeviceID is not copied here because the private Authenticate reads m_deviceID
            // directly when it runs.
            if (m_deviceID != string.Empty)
            {
                AddAuthEvent(Authenticate, authInfo);
            }
            else
            {
                AddAuthEvent(AddNewDevice, authInfo);
            }
        }

        /// <summary>
        /// Only queues the work, and starts the thread if it is not running. The request is sent on
        /// the next Run pass.
        /// </summary>
        public void Authenticate(string facebookID, string accessToken, YesNo optIn)
        {
            if (m_authenticationRequestQueue == null)
            {
                m_authenticationRequestQueue = new AuthenticationRequestQueue();
            }

            AuthInfo authInfo = new AuthInfo();
            authInfo.DeviceID = m_deviceID;
            authInfo.FacebookID = facebookID;
            authInfo.AccessToken = accessToken;
            authInfo.OptIn = optIn;

            if (m_deviceID != string.Empty)
            {
                AddAuthEvent(Authenticate, authInfo);
            }
            else
            {
                AddAuthEvent(AddNewDevice, authInfo); 
            }
        }

        /// <summary>
        /// Queues a newDevice registration. When the server accepts it, ProcessAuthOK stores the
        /// new ID and queues a login with the same credentials.
        /// </summary>
        public void AddNewDevice(string facebookID, string accessToken, YesNo optIn)
        {
            AuthInfo authInfo = new AuthInfo();
            authInfo.AccessToken = accessToken;
            authInfo.FacebookID = facebookID;
            authInfo.OptIn = optIn;
            AddAuthEvent(AddNewDevice, authInfo);
        }

        public void Logoff()
        {
            Logoff(m_sessionToken);
        }

        /// <summary>
        /// Captures the current Facebook and device IDs at call time. The logoff message itself is
        /// sent later from DequeueAuthEvents.
        /// </summary>
        public void Logoff(string token)
        {
            AuthInfo authInfo = new AuthInfo();
            authInfo.FacebookID = m_facebookID;
            authInfo.DeviceID = m_deviceID;
            authInfo.SessionToken = token;
            AddAuthEvent(Logoff, authInfo);
        }

        /// <summary>
        /// Makes the preferences due now. They are sent on the next Run pass where the client is
        /// authenticated and the server request queue exists.
        /// </summary>
        public void UpdatePlaylist()
        {
            m_nextPreferenceUpdate = DateTime.Now;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The item is added under the semaphore, then the semaphore is released before Start, so
        /// the running thread can take the list without waiting on this caller.
        /// </summary>
        private void AddAuthEvent(AuthEvent method, AuthInfo authInfo)
        {
            m_authEventSemaphore.WaitOne();
            m_authEvents.Add(new KeyValuePair<AuthEvent, AuthInfo>(method, authInfo));
            m_authEventSemaphore.Release();

            if (!IsAlive())
            {
                Start();
            }
        }
        
        /// <summary>
        /// Sends a newUser request. The saved device profile and session token are cleared first,
        /// so later logins start without the old device data.
        /// </summary>
        private void AddNewSubscriber(AuthInfo authInfo)
        {
            AuthenticationItem item = new AuthenticationItem();
            item.FacebookID = authInfo.FacebookID;
            item.AccessToken = authInfo.AccessToken;
            item.ClientAuthenticationType = ClientAuthenticationType.newUser;
            SetAuthenticationResponseQueue(item);
            ClearDeviceProfile();
            SendAuthenticationMessage(item);
            StartAuthenticationTimer();
        }

        /// <summary>
        /// Sends a login carrying version, signature and external IP, and stores the Facebook ID
        /// stamped onto later outgoing messages. Without a device ID it falls back to the public
        /// AddNewDevice, which queues a registration that runs on the next pass rather than now.
        /// </summary>
        private void Authenticate(AuthInfo authInfo)
        {
            if (m_deviceID != string.Empty)
            {
                AuthenticationItem item = new AuthenticationItem();
                item.ClientAuthenticationType = ClientAuthenticationType.login;
                item.DeviceID = m_deviceID;
                item.FacebookID = authInfo.FacebookID;
                item.AccessToken = authInfo.AccessToken;
                item.Version = Constants.VERSION_NUMBER;
                item.DeviceSignature = m_deviceSignature;
                item.IPAddress = Utility.GetExternalIP();
                m_facebookID = authInfo.FacebookID;
                SetAuthenticationResponseQueue(item);
                SendAuthenticationMessage(item);
                StartAuthenticationTimer();
            }
            else
            {
                AddNewDevice(authInfo.FacebookID, authInfo.AccessToken, authInfo.OptIn);
            }
        }

        /// <summary>
        /// Registers this machine, described by its machine name, stored signature, platform, OS, a
        /// "Windows-{platform}-{version}" type string and the current culture's three-letter
        /// Windows language name. The authentication timer starts before the send here.
        /// </summary>
        private void AddNewDevice(AuthInfo authInfo)
        {
            AuthenticationItem item = new AuthenticationItem();
            item.ClientAuthenticationType = ClientAuthenticationType.newDevice;
            item.AccessToken = authInfo.AccessToken;
            item.FacebookID = authInfo.FacebookID;
            item.DeviceName = Environment.MachineName;
            item.DeviceSignature = m_deviceSignature;
            item.DevicePlatform = DevicePlatform.desktop;
            item.DeviceOS = DeviceOS.windows;
            item.DeviceType = string.Format("Windows-{0}-{1}", Environment.OSVersion.Platform, Environment.OSVersion.Version);
            item.Language = System.Threading.Thread.CurrentThread.CurrentCulture.ThreeLetterWindowsLanguageName;
            SetAuthenticationResponseQueue(item);
            item.OptIn = authInfo.OptIn;
            StartAuthenticationTimer();
            SendAuthenticationMessage(item);
        }

        /// <summary>
        /// Sent without keeping the request, so any reply finds no match in m_messageRequests. The
        /// client counts as logged off at once, without waiting for the server.
        /// </summary>
        private void Logoff(AuthInfo authInfo)
        {
            AuthenticationItem item = new AuthenticationItem();
            item.ClientAuthenticationType = ClientAuthenticationType.logoff;
            item.FacebookID = authInfo.FacebookID;
            item.DeviceID = authInfo.DeviceID;
            item.SessionToken = authInfo.SessionToken;
            SendAuthenticationMessage(item, false);
            m_authenticated = false;
        }

        /// <summary>
        /// Sends a single updatePreferencesRequest with one pair whose key is the name and whose
        /// value is the ID. No reply is expected, so nothing is recorded in m_messageRequests.
        /// </summary>
        private void SelectPlaylist(string playlistName, string playlistID)
        {
            ServerRequestItem item = new ServerRequestItem();
            item.ServerRequestType = ServerRequestType.updatePreferencesRequest;
            item.PlaylistIDAndNames = new List<KeyValuePair<string, string>>();
            item.PlaylistIDAndNames.Add(new KeyValuePair<string, string>(playlistName, playlistID));
            SendServerRequest(item, false);
        }

        /// <summary>
        /// Raised on a timer thread. With an interval of T seconds, a query total rising from
        /// 5,000,000 to 6,000,000 with 200,000 completed bytes gives (6,000,000 + 200,000 −
        /// 5,000,000) / T bytes per second. That rate is then compared against the bandwidth
        /// limits.
        /// </summary>
        private void m_uploadTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            long bytesUploaded = m_threeSharpQuery.GetTotalBytesUploaded();

            long bytesUploadedIn10Seconds = (bytesUploaded + m_completedUploadBytes) - m_uploadedBytes;

            bytesUploadedIn10Seconds = bytesUploadedIn10Seconds / Constants.UPLOAD_BANDWIDTH_TIMER;

            m_completedUploadBytes = 0;

            // A zero or negative rate leaves the delay and the workers unchanged, but
            // m_uploadedBytes is still updated below.
            if (bytesUploadedIn10Seconds > 0)
            {
                // Above the hard maximum the delay doubles, capped at MAX_UPLOAD_DELAY. From zero
                // it jumps to twice the increment, which is 20.
                if (bytesUploadedIn10Seconds > Constants.UPLOAD_BANDWIDTH_UPPER_MAX)
                {
                    if (m_uploadDelay > 0)
                    {
                        m_uploadDelay = m_uploadDelay * 2;

                        if (m_uploadDelay > Constants.MAX_UPLOAD_DELAY)
                        {
                            m_uploadDelay = Constants.MAX_UPLOAD_DELAY;
                        }
                    }
                    else
                    {
                        m_uploadDelay = m_uploadDelayIncrement * 2;
                    }
                }
                else if (bytesUploadedIn10Seconds > Constants.UPLOAD_BANDWIDTH_UPPER)
                {
                    m_uploadDelay = m_uploadDelay + m_uploadDelayIncrement;

                    if (m_uploadDelay > Constants.MAX_UPLOAD_DELAY)
                    {
                        m_uploadDelay = Constants.MAX_UPLOAD_DELAY;
                    }
                }
                else if (bytesUploadedIn10Seconds < Constants.UPLOAD_BANDWIDTH_LOWER_MIN && m_uploadDelay > 0)
                {
                    if (m_uploadDelay <= m_uploadDelayIncrement)
                    {
                        m_uploadDelay = m_uploadDelay / 2;
                    }
                    else
                    {
                        m_uploadDelay = 0;
                    }
                }
                else if (bytesUploadedIn10Seconds < Constants.UPLOAD_BANDWIDTH_LOWER && m_uploadDelay > 0)
                {
                    if (m_uploadDelay > m_uploadDelayIncrement)
                    {
                        m_uploadDelay = m_uploadDelay - m_uploadDelayIncrement;
                    }
                    else
                    {
                        m_uploadDelay = 0;
                    }
                }

                // The new delay is pushed into the work items held in the first three slots of the
                // upload pool's executing-thread array, when those slots hold upload work.
                WelsaRaThread[] executingThreads = m_fileUploadWorker.GetExecutingThreads();

                for (int i = 0; i < 3; i++)
                {
                    WelsaRaThread welsaRaThread = executingThreads[i];

                    if (welsaRaThread != null)
                    {
                        WorkerThread<ServerResponseItem> workerThread = welsaRaThread as WorkerThread<ServerResponseItem>;
                        UploadFileWorkItem uploadFile = workerThread.WorkPackage as UploadFileWorkItem;
                        if (uploadFile != null)
                        {
                            uploadFile.UpdateUploadDelay(m_uploadDelay);
                        }
                    }
                }
            }

            // Stored as the baseline for the next tick's difference.
            m_uploadedBytes = bytesUploaded;
        }

        #region File Upload/Download
        
        /// <summary>
        /// Reserves an upload slot for the path with a part count of 0 and counts it as active. It
        /// returns false when the path is already tracked, and then reserves nothing.
        /// </summary>
        private bool AddUploadFile(DeviceControlItem message)
        {
            bool add = false;

            m_uploadsInProgressSemaphore.WaitOne();

            if (!m_uploadsInProgress.ContainsKey(message.FilePath.ToString()))
            {
                m_uploadsInProgress.Add(message.FilePath.ToString(), 0);
                add = true;
                m_activeUploadRequests++;
            }

            m_uploadsInProgressSemaphore.Release();
		
            return add;
        }
        
        /// <summary>
        /// Returns the part count after adding one, so 1 means this is the first part, either after
        /// a reservation at 0 or for an untracked path created at 1.
        /// </summary>
        private int AddUploadFilePart(DeviceControlItem message)
        {
            int partCount = 0;

            m_uploadsInProgressSemaphore.WaitOne();

            if (m_uploadsInProgress.ContainsKey(message.FilePath.ToString()))
            {
                partCount = ++m_uploadsInProgress[message.FilePath.ToString()];
            }
            else
            {
                partCount = 1;
                m_uploadsInProgress.Add(message.FilePath.ToString(), 1);
            }

            m_uploadsInProgressSemaphore.Release();
		
            return partCount;
        }

        /// <summary>
        /// Returns the remaining part count, or -1 for an unknown path. Each removed part also
        /// frees one active request, and the path is dropped at 0.
        /// </summary>
        private int RemoveUploadFilePart(string filePath)
        {
            m_uploadsInProgressSemaphore.WaitOne();

            int partCount = -1;

            if (m_uploadsInProgress.ContainsKey(filePath))
            {
                partCount = --m_uploadsInProgress[filePath];

                m_activeUploadRequests--;

                if (partCount == 0)
                {
                    m_uploadsInProgress.Remove(filePath);
                }
            }

            m_uploadsInProgressSemaphore.Release();

            return partCount;
        }

        private bool IsFileBeingUploaded(DeviceControlItem message)
        {
            bool isBeingUploaded = false;

            m_uploadsInProgressSemaphore.WaitOne();

            isBeingUploaded = m_uploadsInProgress.ContainsKey(message.FilePath.ToString());

            m_uploadsInProgressSemaphore.Release();

            return isBeingUploaded;
        }

        /// <summary>
        /// Answers inprogress when the path is already tracked. Otherwise it hashes the local file:
        /// a missing file gives failed, and a matching MD5 leaves exists, so no upload is needed. A
        /// different MD5 reserves a slot when fewer than MAX_FILE_UPLOAD_REQUESTS are active, and
        /// otherwise answers busy.
        /// </summary>
        private ServerResponseItem FileUploadRequest(DeviceControlItem message)
        {
            if (!IsFileBeingUploaded(message))
            {
                ServerResponseItem response = CheckIfFileExists(message);

                if (response.FileUploadStatus == FileUploadStatus.exists)
                {
                    if (!message.FileMD5.Equals(response.FileMD5))
                    {
                        if (m_activeUploadRequests < Constants.MAX_FILE_UPLOAD_REQUESTS)
                        {
                            if (!AddUploadFile(message))
                            {
                                response.FileUploadStatus = FileUploadStatus.inprogress;
                            }
                        }
                        else
                        {
                            response.FileUploadStatus = FileUploadStatus.busy;
                        }
                    }
                }

                return response;
            }

            return new ServerResponseItem()
	        {
                ServerResponseType = ServerResponseType.fileUploadResponse,
                TransactionID = message.TransactionID,
                FileUploadStatus = FileUploadStatus.inprogress
	        };

        }

        /// <summary>
        /// Decodes the message's path and reports the local file's size and MD5. If the file is
        /// missing, it reports failed and leaves size and hash unset.
        /// </summary>
        private ServerResponseItem CheckIfFileExists(DeviceControlItem message)
        {
            ServerResponseItem response = new ServerResponseItem();
            response.ServerResponseType = ServerResponseType.fileUploadResponse;

            string filePath = Utility.DecodeFilePath(message.FilePath);
            FileInfo sourceFile = new FileInfo(filePath);

            if (sourceFile.Exists)
            {
                response.FileUploadStatus = FileUploadStatus.exists;
                response.FileSize = sourceFile.Length;
                response.FileMD5 = Encryption.CalculateMD5Hash(sourceFile.OpenRead());
            }
            else
            {
                response.FileUploadStatus = FileUploadStatus.failed;
            }

            return response;
        }

        /// <summary>
        /// Trace: FileUploadRequest reserves path P at 0 with 1 active. Part one raises the count
        /// to 1 and notifies uploadFileStarted without counting, because the reservation already
        /// did. Part two raises it to 2 and counts, making 2 active. Two results bring both back to
        /// 0. No immediate response is sent; the result comes later from the upload pool.
        /// </summary>
        private void UploadFile(DeviceControlItem message)
        {
            if (AddUploadFilePart(message) == 1)
            {
                MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
                messageManagerEvent.NotificationType = MessageManagerNotificationType.uploadFileStarted;
                messageManagerEvent.ManagerEvent = message;
                NotifyObservers(messageManagerEvent);
            }
            else
            {
                m_activeUploadRequests++;
            }

            UploadFileWorkItem workItem = new UploadFileWorkItem();
            workItem.DeviceControlItem = message;
            workItem.ThreeSharpQuery = m_threeSharpQuery;
            m_fileUploadWorker.AddWork(workItem);
        }

        #endregion

        #region Download
        
        /// <summary>
        /// Reserves a download for the path at part count 0. It returns false when the path is
        /// already reserved.
        /// </summary>
        private bool AddDownloadFile(DeviceControlItem message)
        {
            bool add = false;

            m_downloadsInProgressSemaphore.WaitOne();

            if (!m_downloadsInProgress.ContainsKey(message.FilePath.ToString()))
            {
                m_downloadsInProgress.Add(message.FilePath.ToString(), 0);
                add = true;
            }

            m_downloadsInProgressSemaphore.Release();

            return add;
        }

        /// <summary>
        /// Adds a part only for a reserved path and returns the new count. An unreserved path
        /// returns 0 and is not added.
        /// </summary>
        private int AddDownloadFilePart(DeviceControlItem message)
        {
            int partCount = 0;

            m_downloadsInProgressSemaphore.WaitOne();

            if (m_downloadsInProgress.ContainsKey(message.FilePath.ToString()))
            {
                partCount = ++m_downloadsInProgress[message.FilePath.ToString()];
            }

            m_downloadsInProgressSemaphore.Release();

            return partCount;
        }

        private bool IsFileBeingDownloaded(DeviceControlItem message)
        {
            bool isBeingDownloaded = false;

            m_downloadsInProgressSemaphore.WaitOne();

            isBeingDownloaded = m_downloadsInProgress.ContainsKey(message.FilePath.ToString());

            m_downloadsInProgressSemaphore.Release();

            return isBeingDownloaded;
        }

        /// <summary>
        /// Convenience overload that matches the stored key by the path's string form.
        /// </summary>
        private void RemoveDownload(WelsaRaString filePath)
        {
            RemoveDownload(filePath.ToString());
        }

        /// <summary>
        /// Removes the whole reservation, whatever its part count.
        /// </summary>
        private void RemoveDownload(string filePath)
        {
            m_downloadsInProgressSemaphore.WaitOne();

            if (m_downloadsInProgress.ContainsKey(filePath))
            {
                m_downloadsInProgress.Remove(filePath);
            }

            m_downloadsInProgressSemaphore.Release();
        }

        /// <summary>
        /// Returns the remaining part count, or 0 when the path is not tracked.
        /// DequeueFileWorkResults treats 0 as the signal to remove the reservation.
        /// </summary>
        private int RemoveDownloadFilePart(string filePath)
        {
            int partCount = 0;

            m_downloadsInProgressSemaphore.WaitOne();

            if (m_downloadsInProgress.ContainsKey(filePath))
            {
                partCount = --m_downloadsInProgress[filePath];
            }

            m_downloadsInProgressSemaphore.Release();

            return partCount;
        }

        /// <summary>
        /// If the local file's MD5 already equals the message's, it answers OK without reserving.
        /// Otherwise a second request for a reserved path answers inprogress. A new one checks free
        /// space on drive C:, preallocates a hidden temporary file of DownloadSize bytes and
        /// answers OK, or answers notEnoughSpace.
        /// </summary>
        private ServerResponseItem FileDownloadRequest(DeviceControlItem message)
        {
            ServerResponseItem response = new ServerResponseItem();
            response.ServerResponseType = ServerResponseType.fileDownloadResponse;
            
            string filePath = Utility.DecodeFilePath(message.FilePath);

            FileInfo sourceFile = new FileInfo(filePath);

            if (sourceFile.Exists)
            {
                response.FileMD5 = Encryption.CalculateMD5Hash(sourceFile.OpenRead());
            }

            if (!response.FileMD5.Equals(message.FileMD5))
            {
                if (!AddDownloadFile(message))
                {
                    response.FileDownloadResponse = FileDownloadResponse.inprogress;
                }
                else
                {
                    // WMI Win32_LogicalDisk reports FreeSpace in bytes, so it is compared directly
                    // with DownloadSize.
                    ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"c:\"");
                    disk.Get();
                    long freeSpace = long.Parse(disk["FreeSpace"].ToString());

                    if (freeSpace > message.DownloadSize)
                    {
                        filePath = Utility.DecodeFilePath(message.FilePath); 

                        // The temporary file sits beside the target with a leading dot, for
                        // example C:\Music\song.mp3 becomes C:\Music\.song.mp3. Any earlier
                        // temporary file is replaced.
                        string tempFileName = '.' + Path.GetFileName(filePath);
                        string tempPath = Path.Combine(Path.GetDirectoryName(filePath), tempFileName);

                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }

                        // FileMode.Create truncates, and SetLength then sizes the empty file to
                        // the full download before any data arrives.
                        FileStream outStream = new FileStream(tempPath, FileMode.Create);
                        outStream.SetLength(message.DownloadSize);
                        outStream.Close();
                        File.SetAttributes(tempPath, File.GetAttributes(tempPath) | FileAttributes.Hidden);

                        response.FileDownloadResponse = FileDownloadResponse.OK;
                    }
                    else
                    {
                        response.FileDownloadResponse = FileDownloadResponse.notEnoughSpace;
                    }
                }
            }
            else
            {
                response.FileDownloadResponse = FileDownloadResponse.OK;
            }

            return response;
        }
        
        /// <summary>
        /// Queues the part before notifying. Only the first part of a reserved file raises
        /// downloadFileStarted. It returns null so HandleDeviceControlRequest sends nothing now;
        /// the worker's result is forwarded later.
        /// </summary>
        private ServerResponseItem DownloadFile(DeviceControlItem message)
        {
            int partCount = AddDownloadFilePart(message);

            DownloadFileWorkItem workItem = new DownloadFileWorkItem();
            workItem.DeviceControlItem = message;
            m_fileDownloadWorker.AddWork(workItem);

            if (partCount == 1)
            {
                MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
                messageManagerEvent.NotificationType = MessageManagerNotificationType.downloadFileStarted;
                messageManagerEvent.ManagerEvent = message;
                NotifyObservers(messageManagerEvent);
            }

            return null;
        }

        /// <summary>
        /// Refuses with inprogress while the path is reserved for download. A file that is already
        /// missing counts as deleted, and only IOException is turned into failed; other exception
        /// types are not caught here.
        /// </summary>
        private ServerResponseItem DeleteFile(DeviceControlItem message)
        {
            string filePath = Utility.DecodeFilePath(message.FilePath);
            FileInfo sourceFile = new FileInfo(filePath);

            ServerResponseItem item = new ServerResponseItem();
            item.ServerResponseType = ServerResponseType.deleteResponse;

            if (!IsFileBeingDownloaded(message))
            {
                try
                {
                    if (sourceFile.Exists)
                    {
                        sourceFile.Delete();
                    }

                    item.DeleteStatus = DeleteStatus.OK;
                }
                catch (IOException)
                {
                    item.DeleteStatus = DeleteStatus.failed;
                }
            }
            else
            {
                item.DeleteStatus = DeleteStatus.inprogress;
            }

            return item;
        }

        #endregion

        /// <summary>
        /// Sends one preferences request per playlist pair and acknowledges the control message
        /// with receiptOK straight away.
        /// </summary>
        private ServerResponseItem UpdatePlaylists(DeviceControlItem message)
        {
            ServerResponseItem item = new ServerResponseItem();

            message.PlaylistAndID.ForEach(playlist => 
            { SelectPlaylist(playlist.Key, playlist.Value); });

            item.ServerResponseType = ServerResponseType.receiptOK;
            return item;
        }
        
        #region iTunes related
        
        /// <summary>
        /// Runs when a check is due. The first check that sees a newer write time only records it
        /// and sets m_updateiTunes; the next check with no further write runs UpdateiTunesLibrary.
        /// A missing library file triggers a new path search and, on success, a preferences update.
        /// </summary>
        private void CheckAndUpdateiTunes()
        {
            if (m_iTunesPath != string.Empty)
            {
                FileInfo iTunesFileInfo = new FileInfo(m_iTunesPath);

                if (iTunesFileInfo.Exists)
                {
                    if (m_lastiTunesFileChange < iTunesFileInfo.LastWriteTime)
                    {
                        m_lastiTunesFileChange = iTunesFileInfo.LastWriteTime;
                        m_updateiTunes = true;
                    }
                    else if (m_updateiTunes)
                    {
                        m_updateiTunes = false;
                        UpdateiTunesLibrary();
                    }

                    // A schedule still before today, such as MinValue, restarts at now plus 20
                    // seconds; otherwise 20 seconds are added to the previous due time, which
                    // keeps a steady cadence.
                    if (m_nextiTunesUpdateCheck < DateTime.Today)
                    {
                        m_nextiTunesUpdateCheck = System.DateTime.Now.AddSeconds(20);
                    }
                    else
                    {
                        m_nextiTunesUpdateCheck = m_nextiTunesUpdateCheck.AddSeconds(20);
                    }
                }
                else
                {
                    if (CheckAndSetiTunesPath())
                    {
                        UpdatePreferences();
                    }
                }
            }
        }
        
        /// <summary>
        /// With an existing library file it schedules the next run 24 hours ahead, sends the
        /// encoded library path, notifies libraryUpdated and stores a fresh snapshot. Setting
        /// m_lastiTunesFileChange to now means only writes after this moment count as changes. A
        /// missing or unset path is searched for again, and the method calls itself once one is
        /// found.
        /// </summary>
        private void UpdatePreferences()
        {
            ServerRequestItem serverRequest = new ServerRequestItem();

            if (m_iTunesPath != string.Empty)
            {
                FileInfo iTunesFileInfo = new FileInfo(m_iTunesPath);

                if (iTunesFileInfo.Exists)
                {
                    // Same cadence rule as the iTunes check: a past-day or MinValue schedule
                    // restarts from now, otherwise 24 hours are added to the previous due time.
                    if (m_nextPreferenceUpdate < DateTime.Today)
                    {
                        m_nextPreferenceUpdate = System.DateTime.Now.AddHours(24);
                    }
                    else
                    {
                        m_nextPreferenceUpdate = m_nextPreferenceUpdate.AddHours(24);
                    }

                    serverRequest.iTunesPath = new WelsaRaString(Utility.EncodeFilePath(m_iTunesPath));
                    serverRequest.ServerRequestType = ServerRequestType.updatePreferencesRequest;
                    SendServerRequest(serverRequest, false);

                    MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
                    messageManagerEvent.NotificationType = MessageManagerNotificationType.libraryUpdated;
                    NotifyObservers(messageManagerEvent);
                    m_iTunesManager.StorePlaylistToFile(m_iTunesControlledPath, m_iTunesPath);
                    m_lastiTunesFileChange = System.DateTime.Now;
                }
                else
                {
                    if (CheckAndSetiTunesPath())
                    {
                        UpdatePreferences();
                    }
                }
            }
            else 
            {
                if (CheckAndSetiTunesPath())
                {
                    UpdatePreferences();
                }
            }
        }
        
        /// <summary>
        /// Returns true only when m_iTunesPath ends up naming an existing file. In that case the
        /// path is written into the device profile and a playlist snapshot is stored. A stale
        /// stored path is replaced by a new search, which may leave m_iTunesPath empty.
        /// </summary>
        private bool CheckAndSetiTunesPath()
        {
            bool pathIsGood = false;

            if (string.IsNullOrEmpty(m_iTunesPath))
            {
                m_iTunesPath = GetiTunesPath();
            }

            if (m_iTunesPath != string.Empty)
            {
                FileInfo iTunesFileInfo = new FileInfo(m_iTunesPath);

                if (iTunesFileInfo.Exists)
                {
                    WriteDeviceProfile(m_deviceID, m_iTunesPath);
                    m_iTunesManager.StorePlaylistToFile(m_iTunesControlledPath, m_iTunesPath);
                    pathIsGood = true;
                }
                else
                {
                    m_iTunesPath = GetiTunesPath();

                    if (!string.IsNullOrEmpty(m_iTunesPath))
                    {
                        iTunesFileInfo = new FileInfo(m_iTunesPath);

                        if (iTunesFileInfo.Exists)
                        {
                            WriteDeviceProfile(m_deviceID, m_iTunesPath);
                            m_iTunesManager.StorePlaylistToFile(m_iTunesControlledPath, m_iTunesPath);
                            pathIsGood = true;
                        }
                    }

                }
            }

            return pathIsGood;
        }

        /// <summary>
        /// Tries "iTunes Music Library.xml" and then "iTunes Library.xml" under My Music\iTunes. If
        /// neither exists it shows a file dialog, and returns an empty string if the user cancels.
        /// </summary>
        private string GetiTunesPath()
        {
            string iTunesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            iTunesPath = Path.Combine(iTunesPath, "iTunes");
            iTunesPath = Path.Combine(iTunesPath, "iTunes Music Library.xml");

            FileInfo iTunesFileInfo = new FileInfo(iTunesPath);

            if (!iTunesFileInfo.Exists)
            {
                iTunesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                iTunesPath = Path.Combine(iTunesPath, "iTunes");
                iTunesPath = Path.Combine(iTunesPath, "iTunes Library.xml");
                iTunesFileInfo = new FileInfo(iTunesPath);

                if (!iTunesFileInfo.Exists)
                {
                    iTunesPath = string.Empty;
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    openFileDialog.Filter = "iTunes Music Library|iTunes*Library.xml";
                    openFileDialog.Title = "iTunes Library Browser";

                    if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        iTunesPath = openFileDialog.FileName;
                    }
                }
            }

            return iTunesPath;
        }
        
        /// <summary>
        /// Compares the live library with the stored snapshot. GetPlaylistChanges returns adds at
        /// index 0, updates at 1 and removes at 2. Each changed playlist is sent with its track
        /// persistent IDs, and the snapshot is stored again afterwards so the next comparison
        /// starts from this state.
        /// </summary>
        private void UpdateiTunesLibrary()
        {
            List<iTunesPlaylistItem> currentPlaylist = null;
            List<iTunesPlaylistItem> controlledPlaylist = null;

            if (m_iTunesManager.HavePlaylistsChanged(m_iTunesPath, m_iTunesControlledPath, ref currentPlaylist, ref controlledPlaylist))
            {
                List<iTunesPlaylistItem>[] changes = m_iTunesManager.GetPlaylistChanges(currentPlaylist, controlledPlaylist);

                List<iTunesPlaylistItem> adds = changes[0];
                List<iTunesPlaylistItem> removes = changes[2];
                List<iTunesPlaylistItem> updates = changes[1];

                List<iTunesPlaylistUpdateRequest> updateRequests = new List<iTunesPlaylistUpdateRequest>();

                adds.ForEach(item =>
                {
                    List<string> guids = m_iTunesManager.GetTrackPersistentIDs(m_iTunesPath, item);
                    iTunesPlaylistUpdateRequest update = PopulateiTunesChange(item, guids);
                    update.UpdateType = PlaylistUpdateType.newPlaylist;
                    updateRequests.Add(update);
                });

                removes.ForEach(item =>
                {
                    List<string> guids = m_iTunesManager.GetTrackPersistentIDs(m_iTunesPath, item);
                    iTunesPlaylistUpdateRequest update = PopulateiTunesChange(item, guids);
                    update.UpdateType = PlaylistUpdateType.removePlaylist;
                    updateRequests.Add(update);
                });

                updates.ForEach(item =>
                {
                    List<string> guids = m_iTunesManager.GetTrackPersistentIDs(m_iTunesPath, item);
                    iTunesPlaylistUpdateRequest update = PopulateiTunesChange(item, guids);
                    update.UpdateType = PlaylistUpdateType.changedPlaylist;
                    updateRequests.Add(update);
                });

                updateRequests.ForEach(update => m_itunesUpdateQueue.AddMessage(update));

                MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
                messageManagerEvent.NotificationType = MessageManagerNotificationType.libraryUpdated;
                NotifyObservers(messageManagerEvent);
                m_iTunesManager.StorePlaylistToFile(m_iTunesControlledPath, m_iTunesPath);
            }
        }
        #endregion

        /// <summary>
        /// Restarting the timer gives each new authentication request a full AUTHENTICATION_TIMER
        /// seconds before authTimeOut.
        /// </summary>
        private void StartAuthenticationTimer()
        {
            if (m_authenticationTimer.Enabled)
            {
                m_authenticationTimer.Stop();
            }

            m_authenticationTimer.Interval = Constants.AUTHENTICATION_TIMER * 1000;
            m_authenticationTimer.Start();
        }

        #region Device Profile Operations

        /// <summary>
        /// Reads welsara.device.cfg from the WelsaRa folder, passing the current user and domain
        /// names to the reader. Callers handle a null result as "no profile".
        /// </summary>
        private DeviceProfileItem LoadDeviceProfile()
        {
            string appDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            appDirectory = Path.Combine(appDirectory, "WelsaRa"); 
            string filePath = Path.Combine(appDirectory, "welsara.device.cfg");
            DeviceProfileItem item = m_deviceProfileFile.ReadFromFile(filePath, Environment.UserName, Environment.UserDomainName);
            return item;
        }
        
        /// <summary>
        /// Passing an empty iTunes path keeps whatever path the profile already holds.
        /// </summary>
        private void UpdateDeviceProfileDeviceID(string deviceID)
        {
            WriteDeviceProfile(deviceID, string.Empty);
        }

        /// <summary>
        /// Deleting the file means the next constructor run, or the next profile write, starts
        /// without the old device name or iTunes path. The in-memory m_deviceID is not cleared.
        /// </summary>
        private void ClearDeviceProfile()
        {
            string appDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            appDirectory = Path.Combine(appDirectory, "WelsaRa"); 
            string filePath = Path.Combine(appDirectory, "welsara.device.cfg");
            FileInfo fileInfo = new FileInfo(filePath);

            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }

            m_sessionToken = string.Empty;
        }

        /// <summary>
        /// Merges into the existing profile, where an empty argument keeps the stored value. It
        /// creates the folder if needed and fills an empty stored signature from m_deviceSignature
        /// before writing.
        /// </summary>
        private void WriteDeviceProfile(string deviceID, string iTunesPath)
        {
            string appDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            appDirectory = Path.Combine(appDirectory, "WelsaRa");
            DirectoryInfo directoryInfo = new DirectoryInfo(appDirectory);

            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
            }

            string filePath = Path.Combine(appDirectory, "welsara.device.cfg");
            DeviceProfileItem item = LoadDeviceProfile();

            if (item == null)
            {
                item = new DeviceProfileItem();
                item.DeviceName = deviceID;
                item.iTunesPath = new WelsaRaString(iTunesPath);
            }
            else
            {
                if (deviceID != string.Empty)
                {
                    item.DeviceName = deviceID;
                }

                if (iTunesPath != string.Empty)
                {
                    item.iTunesPath = new WelsaRaString(iTunesPath);
                }
            }

            if (item.DeviceSignature == string.Empty)
            {
                item.DeviceSignature = m_deviceSignature;
            }

            m_deviceProfileFile.WriteToFile(item, filePath, Environment.UserName, Environment.UserDomainName);
        }

        #endregion
        
        #region Observer/Observable
        public void Register(IObserver anObserver)
        {
            m_observerCollection.Add(anObserver, anObserver);
        }

        public void UnRegister(IObserver anObserver)
        {
            m_observerCollection.Remove(anObserver);
        }

        /// <summary>
        /// Only the window manager's newSubscriberWindow event acts; it queues authentication
        /// through the public AddNewSubscriber.
        /// </summary>
        public void Notify(ObservableTypes observableType, object anObject)
        {
            switch (observableType)
            {
                case ObservableTypes.windowManager:
                    WindowManagerEvent item = anObject as WindowManagerEvent;

                    switch (item.ObservableType)
                    {
                        case ObservableTypes.newSubscriberWindow:
                            AddNewSubscriber(item.EventInfo as NewSubscriberWindowInfo);
                            break;
                        case ObservableTypes.newSubscriberSigningUp:
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
        }
        
        /// <summary>
        /// Observers are called synchronously on the calling thread, which may be the worker thread
        /// or a timer thread.
        /// </summary>
        private void NotifyObservers(MessageManagerEvent message)
        {
            foreach (IObserver observer in m_observerCollection.Values)
            {
                observer.Notify(ObservableTypes.messageManager, message);
            }
        }
        #endregion

        #endregion

        #region Process Input/Output

        /// <summary>
        /// One pass: queued authentication calls run first, then file results are forwarded,
        /// control messages are handled and authentication replies are read. After login, a missing
        /// iTunes path is searched for, with noiTunesLibrary reported on failure. Authenticated
        /// passes then sleep 2 seconds. A queue-service error stops the thread and reports
        /// amazonSQSError; an XmlException wrapping a WebException stops it and reports
        /// networkError; any other XmlException is ignored for this pass.
        /// </summary>
        protected override void Run()
        {
            try
            {
                DequeueAuthEvents();
                DequeueFileWorkResults();
                DequeueDeviceControl();
                DequeueAuthenticationResponse();

                if (m_authenticated && m_iTunesPath == string.Empty)
                {
                    if (!CheckAndSetiTunesPath())
                    {
                        MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
                        messageManagerEvent.NotificationType = MessageManagerNotificationType.noiTunesLibrary;
                        NotifyObservers(messageManagerEvent);
                    }
                }

                if (IsTimeToSendPreferences())
                {
                    UpdatePreferences();
                }

                if (IsTimeToCheckiTunes())
                {
                    CheckAndUpdateiTunes();
                }

                if (m_authenticated)
                {
                    Thread.Sleep(2000);
                }
            }
            catch (AmazonSQSException ex)
            {
                Stop();
                RestartMessageManager(ex);
            }
            catch (XmlException ex)
            {
                Exception innerException = ex.InnerException;

                if (innerException != null && innerException.GetType() == typeof(System.Net.WebException))
                {
                    Stop();
                    NetworkError(innerException);
                }
            }
        }

        /// <summary>
        /// Sends a logoff if still logged in, then stops polling and both pools. It forwards the
        /// results they left behind before the queues are set to null, since SendServerResponse
        /// needs the response queue.
        /// </summary>
        protected override void EndRun()
        {
            if (m_authenticated)
            {
                AuthInfo authInfo = new AuthInfo();
                authInfo.FacebookID = m_facebookID;
                authInfo.SessionToken = m_sessionToken;
                authInfo.DeviceID = m_deviceID;
                Logoff(authInfo);
            }

            m_deviceControlTimer.Stop();
            m_pollsWithoutMessages = 0;

            m_fileUploadWorker.Stop();
            m_fileDownloadWorker.Stop();
            DequeueFileWorkResults();
            m_deviceControlQueue = null;
            m_serverRequestQueue = null;
            m_serverResponseQueue = null;
            m_itunesUpdateQueue = null;
            m_sessionToken = string.Empty; 
            m_facebookID = string.Empty;
        }

        private void Initialize()
        {

        }

        #region Queue Processing
        /// <summary>
        /// After a successful login the response queue is dropped, so the next authentication round
        /// creates a new queue name.
        /// </summary>
        private void DequeueAuthenticationResponse()
        {
            if (m_authenticationResponseQueue != null)
            {
                List<AuthenticationResponseItem> messages = m_authenticationResponseQueue.GetMessages();

                if (messages.Count > 0)
                {
                    LastMessageReceived = DateTime.Now;
                    MessagesReceived += messages.Count;
                    messages.ForEach(message => HandleAuthenticationResponse(message));
                } 
                
                if (m_authenticated)
                {
                    m_authenticationResponseQueue = null;
                    m_authenticationResponseQueueName = string.Empty;
                }
            }
        }

        /// <summary>
        /// Control messages carrying another session's token are deleted without being handled.
        /// After MAX_EMPTY_QUEUE_POLLS empty reads, polling stops and the one-shot timer is started
        /// for POLL_BACKOFF_INTERVAL seconds to resume it.
        /// </summary>
        private void DequeueDeviceControl()
        {
            if (m_deviceControlQueue != null)
            {
                if (m_pollsWithoutMessages < Constants.MAX_EMPTY_QUEUE_POLLS)
                {
                    List<DeviceControlItem> messages = m_deviceControlQueue.GetMessages();

                    if (messages.Count > 0)
                    {
                        m_pollsWithoutMessages = 0;
                        LastMessageReceived = DateTime.Now;
                        MessagesReceived += messages.Count;

                        messages.ForEach(message => 
                                            {
                                                if (message.SessionToken.Equals(m_sessionToken))
                                                {
                                                    HandleDeviceControlRequest(message);
                                                }
                                                else
                                                {
                                                    m_deviceControlQueue.DeleteMessage(message);
                                                }
                                            });
                    }
                    else
                    {
                        m_pollsWithoutMessages++;
                    }
                }
                else
                {
                    if (!m_deviceControlTimer.Enabled)
                    {
                        m_deviceControlTimer.Interval = Constants.POLL_BACKOFF_INTERVAL * 1000;
                        m_deviceControlTimer.Start();
                    }
                }
            }
        }
        
        /// <summary>
        /// The list is swapped under the semaphore and run outside it. Handlers such as
        /// Authenticate can then call AddAuthEvent without blocking on the non-re-entrant
        /// semaphore, and anything they add is run on the next pass.
        /// </summary>
        private void DequeueAuthEvents()
        {
            if (!IsStop)
            {
                m_authEventSemaphore.WaitOne();

                List<KeyValuePair<AuthEvent, AuthInfo>> methods = m_authEvents;
                m_authEvents = new List<KeyValuePair<AuthEvent, AuthInfo>>();

                m_authEventSemaphore.Release();

                methods.ForEach(method => method.Key(method.Value));
            }
        }

        /// <summary>
        /// Download results release one part, and the reservation is dropped when no parts remain;
        /// each result's FileSize is added to m_completedUploadBytes. Upload results release one
        /// part, and the last part reports uploadFileFailed or uploadFileComplete. Every result
        /// from both pools is forwarded as a server response.
        /// </summary>
        private void DequeueFileWorkResults()
        {
            Dictionary<int, ServerResponseItem> response = m_fileDownloadWorker.GetResults();

            foreach (KeyValuePair<int, ServerResponseItem> responseResult in response)
            {
                if (responseResult.Value.ServerResponseType == ServerResponseType.downloadResponse)
                {
                    if (RemoveDownloadFilePart(responseResult.Value.FilePath.ToString()) == 0)
                    {
                        RemoveDownload(responseResult.Value.FilePath);
                    }
                }

                m_completedUploadBytes += responseResult.Value.FileSize;
                SendServerResponse(responseResult.Value);
            }

            response = m_fileUploadWorker.GetResults();

            foreach (KeyValuePair<int, ServerResponseItem> responseResult in response)
            {
                if (responseResult.Value.ServerResponseType == ServerResponseType.uploadResponse)
                {
                    if (RemoveUploadFilePart(responseResult.Value.FilePath.ToString()) == 0)
                    {
                        MessageManagerEvent messageManagerEvent = new MessageManagerEvent();

                        if (responseResult.Value.UploadStatus == UploadStatus.failed)
                        {
                            messageManagerEvent.NotificationType = MessageManagerNotificationType.uploadFileFailed;
                        }
                        else
                        {
                            messageManagerEvent.NotificationType = MessageManagerNotificationType.uploadFileComplete;
                        }

                        messageManagerEvent.ManagerEvent = responseResult.Value;
                        NotifyObservers(messageManagerEvent);
                    }
                }

                SendServerResponse(responseResult.Value);
            }


        }

        #endregion

        #region Thread Timer event handlers
        /// <summary>
        /// Clearing the count lets DequeueDeviceControl resume reading the queue on its next pass.
        /// </summary>
        void m_deviceControlTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_pollsWithoutMessages = 0;
        }

        /// <summary>
        /// Raised on a timer thread when no authentication reply stopped the countdown.
        /// </summary>
        void m_authenticationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
            messageManagerEvent.ManagerEvent = null;
            messageManagerEvent.NotificationType = MessageManagerNotificationType.authTimeOut;
            NotifyObservers(messageManagerEvent); 
        }
        #endregion

        #region Message/Request/Response Handling
        /// <summary>
        /// Stamps device, session and Facebook identity onto the request. It registers the request
        /// for reply matching only when a response is expected. It needs m_serverRequestQueue,
        /// which CreateQueues sets. An enqueue failure reports amazonSQSError and returns false.
        /// </summary>
        private bool SendServerRequest(ServerRequestItem request, bool expectResponse)
        {
            request.DeviceID = m_deviceID;
            request.SessionToken = m_sessionToken;
            request.FacebookID = m_facebookID;

            if (expectResponse)
            {
                AddMessageRequest(request);
            }

            if (!m_serverRequestQueue.AddMessage(request))
            {
                MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
                messageManagerEvent.NotificationType = MessageManagerNotificationType.amazonSQSError;
                NotifyObservers(messageManagerEvent);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A missing response queue or a failed enqueue is reported to observers together with the
        /// response. Only successful sends update LastMessageSent and MessagesSent.
        /// </summary>
        private void SendServerResponse(ServerResponseItem response)
        {
            response.DeviceID = m_deviceID;
            response.FacebookID = m_facebookID;
            response.SessionToken = m_sessionToken;

            if (m_serverResponseQueue == null || !m_serverResponseQueue.AddMessage(response))
            {
                RestartMessageManager(response);
            }
            else
            {
                LastMessageSent = DateTime.Now;
                MessagesSent++;
            }
        }

        private bool IsTimeToSendPreferences()
        {
            return m_authenticated && m_serverRequestQueue != null && m_nextPreferenceUpdate < DateTime.Now;
        }

        private bool IsTimeToCheckiTunes()
        {
            return m_authenticated && m_itunesUpdateQueue != null && m_nextiTunesUpdateCheck < DateTime.Now;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if a request with the same Name is still
        /// pending.
        /// </summary>
        private void AddMessageRequest(WelsaRaItem request)
        {
            m_messageRequestsSemaphore.WaitOne();
            m_messageRequests.Add(request.Name, request);
            m_messageRequestsSemaphore.Release();
        }

        /// <summary>
        /// Each request is returned only once, because a match removes it. An unknown ID returns
        /// null.
        /// </summary>
        private WelsaRaItem GetMessageRequest(string messageId)
        {
            WelsaRaItem item = null;

            m_messageRequestsSemaphore.WaitOne();

            m_messageRequests.TryGetValue(messageId, out item);

            if (item != null)
            {
                m_messageRequests.Remove(messageId);
            }

            m_messageRequestsSemaphore.Release();

            return item;
        }

        private void SendAuthenticationMessage(AuthenticationItem item)
        {
            SendAuthenticationMessage(item, true);
        }

        /// <summary>
        /// Keeps the request for reply matching only after it was accepted by the queue. Logoff
        /// passes false because no reply is handled.
        /// </summary>
        private void SendAuthenticationMessage(AuthenticationItem item, bool keepRequest)
        {
            if (m_authenticationRequestQueue.AddMessage(item))
            {
                if (keepRequest)
                {
                    AddMessageRequest(item);
                }
            }
            else
            {
                MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
                messageManagerEvent.NotificationType = MessageManagerNotificationType.amazonSQSError;
                NotifyObservers(messageManagerEvent);
            }
        }

        /// <summary>
        /// Reuses the current response queue until login succeeds, so repeated attempts in one
        /// round all reply to the same queue.
        /// </summary>
        private void SetAuthenticationResponseQueue(AuthenticationItem item)
        {
            if (m_authenticationResponseQueue == null)
            {
                m_authenticationResponseQueueName = "authResponse-" + Guid.NewGuid().ToString();
                m_authenticationResponseQueue = new AuthenticationResponseQueue(m_authenticationResponseQueueName);
            }

            item.AuthenticationResponseQueueName = m_authenticationResponseQueueName;
        }

        /// <summary>
        /// Deletes the reply and stops the timeout before dispatching. Only authOK and
        /// requestFailed replies are acted on.
        /// </summary>
        private void HandleAuthenticationResponse(AuthenticationResponseItem message)
        {
            m_authenticationResponseQueue.DeleteMessage(message);

            if (m_authenticationTimer.Enabled)
            {
                m_authenticationTimer.Stop();
            }

            AuthenticationItem request = GetMessageRequest(message.RequestedMessageID) as AuthenticationItem;

            switch (message.AuthenticationResponseType)
            {
                case AuthenticationResponseType.authOK:
                    ProcessAuthOK(message, request);
                    break;
                case AuthenticationResponseType.requestFailed:
                    ProcessRequestFailed(message);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Deletes the message before handling it. uploadRequest and downloadRequest produce no
        /// immediate response. Every other response is tagged with the message's TransactionID so
        /// the server can pair it with its request.
        /// </summary>
        private void HandleDeviceControlRequest(DeviceControlItem message)
        {
            m_deviceControlQueue.DeleteMessage(message);
            ServerResponseItem response = null;

            switch (message.ControlMessageType)
            {
                case ControlMessageType.queueNames:
                    response = CreateQueues(message);
                    break;
                case ControlMessageType.fileUploadRequest:
                    response = FileUploadRequest(message);
                    break;
                case ControlMessageType.uploadRequest:
                    UploadFile(message);
                    break;
                case ControlMessageType.fileDownloadRequest:
                    response = FileDownloadRequest(message);
                    break;
                case ControlMessageType.downloadRequest:
                    response = DownloadFile(message);
                    break;
                case ControlMessageType.deleteFile:
                    response = DeleteFile(message);
                    break;
                case ControlMessageType.updatePlaylists:
                    response = UpdatePlaylists(message);
                    break;
                default:
                    break;
            }

            if (response != null)
            {
                response.TransactionID = message.TransactionID;
                SendServerResponse(response);
            }
        }

        /// <summary>
        /// A login reply stores the session token, opens the device-control queue and notifies
        /// observers. A newDevice reply saves the assigned device ID to the profile and queues a
        /// login with the original request's credentials, which produces its own notification
        /// later.
        /// </summary>
        private void ProcessAuthOK(AuthenticationResponseItem message, AuthenticationItem request)
        {
            MessageManagerEvent messageManagerEvent = null;

            switch (message.ClientAuthenticationType)
            {
                case ClientAuthenticationType.login:
                    m_sessionToken = message.SessionToken;
                    m_deviceControlQueue = new DeviceControlQueue(message.DeviceControlQueueName);
                    m_authenticated = true;
                    message.DeviceID = m_deviceID;
                    messageManagerEvent = new MessageManagerEvent();
                    break;
                case ClientAuthenticationType.newDevice:
                    m_deviceID = message.DeviceID;
                    UpdateDeviceProfileDeviceID(m_deviceID);
                    Authenticate(request.FacebookID, request.AccessToken, YesNo.unknown);
                    break;
                default:
                    break;
            }

            if (messageManagerEvent != null)
            {
                messageManagerEvent.ManagerEvent = message;
                messageManagerEvent.NotificationType = MessageManagerNotificationType.authenticationResponse;
                NotifyObservers(messageManagerEvent);
            }
        }

        private void ProcessRequestFailed(AuthenticationResponseItem message)
        {
            MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
            messageManagerEvent.NotificationType = MessageManagerNotificationType.authenticationResponse;
            messageManagerEvent.ManagerEvent = message;
            NotifyObservers(messageManagerEvent);
        }

        /// <summary>
        /// Opens the server request, response and iTunes update queues named in the message.
        /// Sending preferences and checking iTunes both wait for these queues to exist.
        /// </summary>
        private ServerResponseItem CreateQueues(DeviceControlItem message)
        {
            ServerResponseItem item = new ServerResponseItem();
            item.ServerResponseType = ServerResponseType.receiptOK;
            m_serverRequestQueue = new ServerRequestQueue(message.QueueNames[QueueType.serverRequest]);
            m_serverResponseQueue = new ServerResponseQueue(message.QueueNames[QueueType.serverResponse]);
            m_itunesUpdateQueue = new iTunesPlaylistUpdateQueue(message.QueueNames[QueueType.iTunesUpdate]);
            return item;
        }

        /// <summary>
        /// Only notifies observers with amazonSQSError and the given object; the thread itself is
        /// not restarted here.
        /// </summary>
        private void RestartMessageManager(object messageObject)
        {
            MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
            messageManagerEvent.ManagerEvent = messageObject;
            messageManagerEvent.NotificationType = MessageManagerNotificationType.amazonSQSError;
            NotifyObservers(messageManagerEvent);
        }

        private void NetworkError(object messageObject)
        {
            MessageManagerEvent messageManagerEvent = new MessageManagerEvent();
            messageManagerEvent.ManagerEvent = messageObject;
            messageManagerEvent.NotificationType = MessageManagerNotificationType.networkError;
            NotifyObservers(messageManagerEvent);
        }
        #endregion

        #region iTunes Helpers
        /// <summary>
        /// Copies the playlist's identifying fields and tracks into an update request and stamps it
        /// with the current device, session and Facebook identity.
        /// </summary>
        private iTunesPlaylistUpdateRequest PopulateiTunesChange(iTunesPlaylistItem playlistItem, List<string> trackPersistentIDs)
        {
            iTunesPlaylistUpdateRequest request = new iTunesPlaylistUpdateRequest
            {
                DistinguishedKind = playlistItem.DistinguishedKind,
                NumberOfTracks = playlistItem.NumberOfTracks,
                PlaylistID = playlistItem.PlaylistID,
                PlaylistName = playlistItem.PlaylistName,
                PlaylistPersistentID = playlistItem.PlaylistPersistentID,
                TrackPersistentIDs = trackPersistentIDs,
                DeviceID = m_deviceID,
                SessionToken = m_sessionToken,
                FacebookID = m_facebookID
            };

            return request;
        }
        
        #endregion

        #endregion
    }
}
