using System;

namespace DMCStack.Common
{
	/// <summary>
	/// Describes a type of MediaServer object
	/// </summary>
	[Flags]
	public enum LibraryObjectType
	{
		/// <summary>
		/// Every value is a distinct power of two, so types combine with bitwise OR and are tested
		/// with AND. None is the empty set.
		/// </summary>
		None = 0,
		AudioItem = 1,
		VideoItem = 2,
		ImageItem = 4,
		PlaylistItem = 8,
		Container = 16,
		MusicAlbumContainer = 32,
		PhotoAlbumContainer = 64,
		FolderContainer = 128,
        RootContainer  = 256
	}

	/// <summary>
	/// Describes the state of playback for a MediaRenderer
	/// </summary>
	public enum PlayState
	{
		Play,
		Pause,
		Stopped,
		Transitioning,
		NoMediaPresent,
        UnKnown
	}

	/// <summary>
	/// The trailing numbers are the implicit integer values, and inserting a member shifts every
	/// later one.
	/// </summary>
	public enum RendererType
	{
		UNKNOWN, // 0
		MOBILEPHONE, // 1
		SLATE, // 2
		NETBOOK, // 3
		LAPTOP, // 4
		DESKTOP, // 5
		TV, // 6
		PHOTOFRAME, // 7
		SPEAKER, // 8
        LOCAL, // 9
	}
}
