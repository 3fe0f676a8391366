/*
 * Data contracts that map serialized field names onto fields, for a quota with its available
 * amount, an error's code and message, and a single link.
 */
using System;
using System.Runtime.Serialization;


namespace CloudStorageService.SkyDrive
{
	[DataContract]
	struct Quota
	{
		[DataMember(Name = "quota")]
		public long quota;

		[DataMember(Name = "available")]
		public long available;
	}

	[DataContract]
	struct ErrorDetails
	{
		[DataMember(Name = "code")]
		public string code;

		[DataMember(Name = "message")]
		public string message;
	}

	[DataContract]
	struct FolderCreationError
	{
		/// <summary>
		/// The nested "error" object is read into an ErrorDetails value.
		/// </summary>
		[DataMember(Name = "error")]
		public ErrorDetails errorDetails;
	}

	[DataContract]
	struct Link
	{
		[DataMember(Name = "link")]
		public Uri link;
	}
}
