/*
 * Carries one music metric record as a flat set of settable fields: device and social identifiers,
 * track and file metadata, the metric kind, the preview source, the play count and the time of the
 * action. No property checks or transforms its value. Nothing is initialised beyond what the base
 * constructor does, so every field keeps its type default until a caller assigns it.
 */
using System;
using System.Collections.Generic;

using WelsaRa.Common.AWSAccess;
using static WelsaRa.Common.Constants;
using WelsaRa.Common.Enums;

namespace WelsaRa.Model
{
	public class MusicMetricMessageItem : WelsaRaItem
	{
		/// <summary>
		/// Calls only the base constructor, so reference fields such as RecommendedTo stay null and
		/// readers must check them before iterating.
		/// </summary>
		public MusicMetricMessageItem () : base ()
		{
		}

		List <string> recommendedTo;
		public List <string> RecommendedTo  { get { return recommendedTo; } set { recommendedTo = value; } }

		string deviceId;
		public string DeviceID  { get { return deviceId; } set { deviceId = value; } }

		string facebookID;
		public string FacebookID  { get { return facebookID; } set { facebookID = value; } }

		string accessToken;
		public string AccessToken  { get { return accessToken; } set { accessToken = value; } }

		string artist;
		public string Artist  { get { return artist; } set { artist = value; } }

		string album;
		public string Album  { get { return album; } set { album = value; } }

		string trackName;
		public string TrackName  { get { return trackName; } set { trackName = value; } }
		
		/// <summary>
		/// The track number is kept as text and is never parsed here, so any format the caller
		/// supplies is stored as given.
		/// </summary>
		string trackNumber;
		public string TrackNumber  { get { return trackNumber; } set { trackNumber = value; } }
		
		string fileName;
		public string FileName  { get { return fileName; } set { fileName = value; } }

		string fileMD5;
		public string FileMD5  { get { return fileMD5; } set { fileMD5 = value; } }

		string genre;
		public string Genre  { get { return genre; } set { genre = value; } }

		string url;
		public string Url  { get { return url; } set { url = value; } }

		/// <summary>
		/// If never assigned, this stays default(DateTime), which is DateTime.MinValue, not the
		/// current time.
		/// </summary>
		DateTime actionTime;
		public DateTime ActionTime  { get { return actionTime; } set { actionTime = value; } }

		MusicMetricType musicMetricType;
		/// <summary>
		/// The property and its enum type share the name MusicMetricType, which C# permits; an
		/// unassigned value is the enum's zero member.
		/// </summary>
		public MusicMetricType MusicMetricType  { get { return musicMetricType; } set { musicMetricType = value; } }

		PreviewSource previewSource;
		public PreviewSource PreviewSource  { get { return previewSource; } set { previewSource = value; } }

		string trackInfoId;
		public string TrackInfoId  { get { return trackInfoId; } set { trackInfoId = value; } }
		
		string unknownTrackInfoId;
		public string UnknownTrackInfoId  { get { return unknownTrackInfoId; } set { unknownTrackInfoId = value; } }

		/// <summary>
		/// A plain int with no range check: it is zero until set, and negative values are accepted.
		/// </summary>
		int playCount;
		public int PlayCount  { get { return playCount; } set { playCount = value; } }

		string location;
		public string Location  { get { return location; } set { location = value; } }

		string comment;
		public string Comment  { get { return comment; } set { comment = value; } }

		string trackPersistentID;
		public string TrackPersistentID  { get { return trackPersistentID; } set { trackPersistentID = value; } }
	}
}
