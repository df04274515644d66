/*
 * Holds the program's shared compile-time values: pipe and GUID identifiers, relative folder
 * paths, setting key names, queue and bucket names, user-facing messages, date formats, size and
 * count limits, and timing values. Every member is const, so its value is copied into each
 * assembly that compiles against it. After changing a value, rebuild the dependent assemblies, or
 * they keep the old one. Several names share one string value, so code comparing strings cannot
 * tell those names apart.
 */
using System;

namespace WelsaRa.Common
{
    public class Constants
    {
        public const string PIPE_NAME = "WelsaRaDundercheekPipe";
        public const string APPLICATION_GUID = "D5EA83EC-5211-432e-A1BA-E117745A9521";
        /// <summary>
        /// Puts braces around a second copy of the APPLICATION_GUID literal instead of referring to
        /// that constant, so a change to one must be made to the other by hand.
        /// </summary>
        public const string APPLICATION_GUID_WRAPPED = "{" + "D5EA83EC-5211-432e-A1BA-E117745A9521" + "}";
        public const string MUSIC_WITH_ME = "Music WithMe";
        /// <summary>
        /// Each doubled backslash in these literals is a single character, so the value is the
        /// two-level relative path WelsaRa\Share, which uses the Windows separator.
        /// </summary>
        public const string TO_SHARE_PATH = "WelsaRa\\Share";
        public const string FILE_INFO = "WelsaRa\\FileInfo";
        public const string DOWNLOADING = "WelsaRa\\Downloading";
        public const string DESTINATION = "Destination";
        public const string DATE_SHARED = "DateShared";
        public const string LOCATION = "Location";
        public const string FILETYPE = "Type";
        /// <summary>
        /// Has the same value, "NewFile", as FILE_STATE_NEW.
        /// </summary>
        public const string NEWFILE = "NewFile";
        public const string PROVIDER = "Provider";
        public const string INSTALL_REGISTER = "InstallPath";
        public const string AUTHENTICATED = "Authenticated";
        public const string CONTACTS_CHANGED = "ContactsChanged";
        public const string CONNECTED = "Connected";
        public const string RELOAD_CONTACTS = "ReloadContacts";
        public const string VERSION = "Version";
        public const string CURRENT_USER = "CurrentUser";
        public const string OUTLOOK_ATTACHMENT = "OutlookAttachment";
        public const string OUTLOOK_WELSARA_VIEWERS_ONLY = "OutlookWelsaRaViewersOnly";
        public const string PICTURES_PATH = "PicturesPath";
        public const string PICTURES_EXTENSIONS = "PicturesExtensions";
        public const string DOCUMENTS_PATH = "DocumentsPath";
        public const string OUTLOOK_PLUGIN_NAME = "WelsaRaFlinger";
        public const string OUTLOOK_PLUGIN_VSTO = "WelsaRa Flinger.vsto";
        /// <summary>
        /// The integer API_VERSION and the string VERSION_NUMBER are separate constants, so
        /// changing one leaves the other as it is.
        /// </summary>
        public const int API_VERSION = 2;
        public const string VERSION_NUMBER = "2.0.000";
        public const string USER_SETTINGS_FILE_NAME = "subscriber.cfg";
        public const string VIEWERS_FILE_NAME = "WelsaRaViewers.xml";
        public const string CONNECTION_SETTINGS_FILE_NAME = "WelsaRaConnection.xml";
        public const string WELSARA_FILE_EXTENSION = ".welsara";
        public const Int32 FILEID = 1;
        public const Int32 FOLDERID = 2;
        public const Int32 MAX_SHARING_QUEUE_SIZE = 100;
        public const Int32 TOAST_TIME_SINCE_LAST_ADD = 5;
        public const Int32 TOAST_NEXT_TIME = 5;
        public const Int32 TOAST_TIME_TO_SHOW = 500;
        public const Int32 TOAST_TIME_TO_DISPLAY = 7000;
        public const Int32 TOAST_TIME_TO_FADE = 500;
        public const Int32  MAX_DOWNLOAD_POOL_SIZE = 3;
        public const Int32  MAX_UPLOAD_POOL_SIZE = 3;
        public const Int32	MAX_MOBILE_DEVICES = 5;
        /// <summary>
        /// Starts in lower case and has no subject, so it reads as the end of a sentence and needs
        /// text placed before it.
        /// </summary>
        public const string INVALID_EMAIL_MESSAGE = "is not a friendly email address";
        public const Int32	SALT_LENGTH = 32;
        public const Int32	MAX_PASSWORD_LENGTH = 32;
        public const Int32  MAX_PLAYLISTS = 50;
        public const Int32  MAX_PLAYLISTS_IN_COLLECTION = 10000;
        public const Int32  MAX_TRACKS_IN_COLLECTION = 3000;
        
        public const string NO_CONTROL_QUEUE = "NoControlQueue";
        public const string FILE_GUID = "FileGuid";
        /// <summary>
        /// Equal to NEWFILE, so a stored state of FILE_STATE_NEW also matches a comparison against
        /// NEWFILE.
        /// </summary>
        public const string FILE_STATE_NEW = "NewFile";
        public const string FILE_STATE_SHARING = "Sharing";
        public const string FILE_STATE_SHARED = "Shared";

        /// <summary>
        /// Has two format items, {0} and {1}, so string.Format must be given at least two
        /// arguments; with fewer it throws FormatException.
        /// </summary>
        public const string UPGRADE_MESSAGE = "There's some new goodness you should install. Music WithMe version {0}. {1}";

        public const string DELIMITER_WELSARA_STRING_DEFAULT = ",";

        #region ForApplication
        public const string AUTHENTICATION_REQUEST_QUEUE = "wmAuthenticationRequest";
        public const string AUTHENTICATION_RESPONSE_QUEUE = "authenticationResponse";
        /// <summary>
        /// Unlike the other queue names, these two end in a hyphen, which any name built by
        /// appending to them keeps.
        /// </summary>
        public const string DEVICE_CONTROL_QUEUE = "deviceControl-";
        public const string DEVICE_RESPONSE_QUEUE = "deviceResponse-";
        public const string SERVER_REQUEST_QUEUE = "serverRequest-V3";
        public const string SERVER_RESPONSE_QUEUE = "serverResponse-V3";
        public const string SERVER_REQUEST_PLAYLIST_UPDATE = "iTunesPlaylistUpdate-V3";
        public const string SERVER_REQUEST_MUSIC_METRIC = "musicMetrics";
        //queues read by analytics server
        public const string ANALYTICS_RECOMMENDATION_SUMMARY_QUEUE = "recommendationSummary";
        public const string TRACK_IDENTIFICATION_SUMMARY_QUEUE = "trackIdentification-V2";
        public const string USER_MERTICS_QUEUE = "userMetrics";
        #endregion
        //----------------------------------------------------------------------
        public const string RIM = "rim";
        public const string MOTOROLA = "motorola";
        public const long MAX_ATTACHMENT_SIZE = 20;
        public const string OUTLOOK_TEMP_FOLDER = "Pending Downloads";

        
        public const string NEED_MOBILE_FIRST = "You need to sign up with your mobile device first.";
        public const string AUHENTICATION_FAILURE_MESSAGE = "You need to sign in with Facebook Connect.";
        public const string AUHENTICATION_FAILURE_BAD_DEVICE = "Your device cannot be found. Please contact support.";
        public const string NETWORK_FAILURE_MESSAGE = "The intertubes are flat.";

        /// <summary>
        /// Has the same value, "iTunes", as ITUNES_DEVICEID, so a track id and a device id with
        /// this value look identical.
        /// </summary>
        public const string ITUNES_PLAYLIST_TRACK_PERSISTENTID = "iTunes";

        public const string ITUNES_DEVICEID = "iTunes";

        public const string PLAYLIST_LOCK = "PlaylistChange";
        public const string DELAYED_UPLOAD_ITEM_LOCK = "DelayedUploadItemChange";
        public const string DELAYED_DOWNLOAD_ITEM_LOCK = "DelayedDownloadItemChange";


        public const string DEVICE_PROFILE = "welsara.device.cfg";

        public const string S3_SUBSCRIBER_FILE_BUCKET = "welsara-files";
        /// <summary>
        /// The V2 name is a separate bucket; both names are kept, so files in one bucket are not
        /// found by looking in the other.
        /// </summary>
        public const string S3_SUBSCRIBER_FILE_BUCKET_V2 = "music-withme-files";
        public const string S3_STATS_FILE_BUCKET = "stats.musicapp.example";
        public const string S3_MUSIC_CATALOG_FILE_BUCKET = "music-withme-catalog";

        public const Int32 MAX_EMPTY_QUEUE_POLLS = 20;

	// Timeout in seconds
        public const Int32 POLL_BACKOFF_INTERVAL = 60;
        public const Int32 AUTHENTICATION_TIMER = 30;

        /// <summary>
        /// The product is evaluated as Int32 (1073741824) and then widened to long. A larger
        /// product, such as 4 * 1024 * 1024 * 1024, would overflow Int32 and stop compilation
        /// unless one operand is written as a long literal.
        /// </summary>
        public const long MAX_PART_SIZE = 1024 * 1024 * 1024;

        public const Int32 MAX_FILE_UPLOAD_REQUESTS = 10;
        public const Int32 UPLOAD_BANDWIDTH_TIMER = 10;
        public const Int32 MAX_UPLOAD_DELAY = 250;
        /// <summary>
        /// The four bandwidth values fall in order: UPPER_MAX 156000, UPPER 128000, LOWER 51200,
        /// LOWER_MIN 15360.
        /// </summary>
        public const Int32 UPLOAD_BANDWIDTH_UPPER_MAX = 156000;
        public const Int32 UPLOAD_BANDWIDTH_UPPER = 128000;
        public const Int32 UPLOAD_BANDWIDTH_LOWER = 51200;
        public const Int32 UPLOAD_BANDWIDTH_LOWER_MIN = 15360;
        //--------------------------------------------------------

        public const string BLACKBERRY = "BlackBerry";
        public const string ANDROID = "Android";

        /// <summary>
        /// Uses .NET custom format specifiers: HH is the 24-hour clock and ff is hundredths of a
        /// second. After the comma, K writes "Z" for a UTC value, an offset such as +02:00 for a
        /// local value, and nothing for an Unspecified value, so the string can end in a bare
        /// comma.
        /// </summary>
        public const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss.ff,K";
        /// <summary>
        /// Has no spaces, no colons and no K, so the time zone of the value is not recorded in the
        /// result.
        /// </summary>
        public const string DATE_FORMAT_S3_NAME = "yyyy-MM-dd-HH-mm-ss.ff";
        public const string DATE_FORMAT_SUMMARY = "yyyy-MM-dd";
        ////////////////////////////////////
        public const string TOP_25 = "Top 25 Most Played";
        public const string MY_TOP_RATED = "My Top Rated";
        public const string RECENTLY_PLAYED = "Recently Played";
        public const string RECENTLY_ADDED = "Recently Added";
        public const string MUSIC = "Music";
        public const string LIBRARY = "Library";
        public const string ALL_TRACKS = "AllTracks";
        public const string ALL_TRACKS_BY_ARTIST = "AllTracks-Artist";
        public const string ALL_TRACKS_BY_ALBUM = "AllTracks-Album";
        public const string MY_TOP_RATED_PERSISTENTID = "MyTopRated";
        public const string RECENTLY_ADDED_PERSISTENTID = "RecentlyAdded";
        public const string RECENTLY_PLAYED_PERSISTENTID = "RecentlyPlayed";
        public const string TOP_25_PERSISTENTID = "Top25";
        public const string MUSIC_PERSISTENTID = "Music";
        public const string ALL_TRACKS_PERSISTENTID = "AllTracks";
        public const string ALL_TRACKS_BY_ARTIST_PERSISTENTID = "AllTracks-Artist";
        public const string ALL_TRACKS_BY_ALBUM_PERSISTENTID = "AllTracks-Album";
        public const string PLAYLST_SELECTED_BY_DEFAULT = "default";
        /// <summary>
        /// 1024 * 1024 * 1024 = 1073741824 fits under Int32.MaxValue (2147483647), but doubling it
        /// would not fit, so a larger constant here would need the long type.
        /// </summary>
        public const Int32 BYTES_IN_GIGABYTES = 1024 * 1024 * 1024;
        /// <summary>
        /// These equal the type minimums, -2147483648 and -9223372036854775808.
        /// </summary>
        public const Int32 INT_MIN = Int32.MinValue;
        public const long LONG_MIN = Int64.MinValue;
        public const string OK = "OK";
        public const string ERROR = "Error";
        /// <summary>
        /// Has the same value as MUSIC_CATALOG_SUBSCRIBER_GUID.
        /// </summary>
        public const string MUSIC_CATALOG_DEVICE_ID = "MusicCatalog";
        public const string MUSIC_CATALOG_SUBSCRIBER_GUID = "MusicCatalog";
        public const Int32 FACT_LOG_INTERVAL = 900;
        public const Int32 FACT_SIZE_LIMIT = 100000;
    }
}
