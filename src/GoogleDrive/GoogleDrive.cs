using System;
using System.Runtime.Serialization;


namespace CloudStorageService.GoogleDrive
{
	/// <summary>
	/// DataContract types match only members marked DataMember, so JSON fields without one are
	/// ignored when read.
	/// </summary>
	[DataContract]
	public struct User
	{
		/// <summary>
		/// The user's ID as visible in the permissions collection.
		/// </summary>
		[DataMember(Name = "id")]
		public string id;

		/// <summary>
		/// The user's email address.
		/// </summary>
		[DataMember(Name = "email")]
		public string email;

		/// <summary>
		/// The user's name.
		/// </summary>
		[DataMember(Name = "name")]
		public string name;
	}

	/// <summary>
	/// A missing "isRoot" reads as false, which cannot be told apart from a parent that is known
	/// not to be the root.
	/// </summary>
	[DataContract]
	public struct ParentReference
	{
		/// <summary>
		/// This is always drive#parentReference 
		/// </summary>
		[DataMember(Name = "kind")]
		public string kind;

		/// <summary>
		/// The ID of the parent.
		/// </summary>
		[DataMember(Name = "id")]
		public string id;

		/// <summary>
		/// A link to the parent. 
		/// </summary>
		[DataMember(Name = "selfLink")]
		public Uri selfLink;

		/// <summary>
		/// The URL of the parent. 
		/// </summary>
		[DataMember(Name = "parentLink")]
		public Uri parentLink;

		/// <summary>
		/// Whether or not the parent is the root folder. 
		/// </summary>
		[DataMember(Name = "isRoot")]
		public bool isRoot;
	}

	/// <summary>
	/// Every flag defaults to false when its field is absent from the reply.
	/// </summary>
	[DataContract]
	public struct Labels
	{
		/// <summary>
		/// Whether this file is starred by the user.
		/// </summary>
		[DataMember(Name = "starred")]
		public bool starred;

		/// <summary>
		/// Whether this file is hidden from the user.
		/// </summary>
		[DataMember(Name = "hidden")]
		public bool hidden;
		
		/// <summary>
		/// Whether this file is in the trash of the owner.
		/// </summary>
		[DataMember(Name = "trashed")]
		public bool trashed;
		
		/// <summary>
		/// Whether viewers and commenters are prevented from downloading this file.
		/// </summary>
		[DataMember(Name = "restricted")]
		public bool restricted;
		
		/// <summary>
		/// Whether this file has been viewed by this user.
		/// </summary>
		[DataMember(Name = "viewed")]
		public bool viewed;
	}

	/// <summary>
	/// additionalRoles stays null, not an empty array, when the reply has no such field.
	/// </summary>
	[DataContract]
	public struct Permission
	{
		/// <summary>
		/// This is always drive#permission.
		/// </summary>
		[DataMember(Name = "kind")]
		public string kind;

		/// <summary>
		/// The ID for this permission.
		/// </summary>
		[DataMember(Name = "id")]
		public string id;

		/// <summary>
		/// The ETag of the permission.
		/// </summary>
		[DataMember(Name = "etag")]
		public string etag;

		/// <summary>
		/// A link to the permission.
		/// </summary>
		[DataMember(Name = "selfLink")]
		public Uri selfLink;

		/// <summary>
		/// The name for this permission.
		/// </summary>
		[DataMember(Name = "name")]
		public string name;

		/// <summary>
		/// The primary role for this user. While new values may be supported in the future, the following are currently allowed:
		///    * organizer  
		///    * owner  
		///    * reader  
		///    * writer 
		/// </summary>
		[DataMember(Name = "role")]
		public string role;

		/// <summary>
		/// Additional roles for this user. Only commenter is currently possible.
		/// </summary>
		[DataMember(Name = "additionalRoles")]
		public string[] additionalRoles;

		/// <summary>
		/// The account type. Allowed values are: user group domain default anyone
		/// </summary>
		[DataMember(Name = "type")]
		public string type;

		/// <summary>
		/// The email address or domain name for the entity. This is not populated in responses.
		/// </summary>
		[DataMember(Name = "value")]
		public string value;
		
		/// <summary>
		/// The authkey parameter required for this permission.
		/// </summary>
		[DataMember(Name = "authKey")]
		public string authKey;

		/// <summary>
		/// Whether link is allowed for this permission, if type is default.
		/// </summary>
		[DataMember(Name = "withLink")]
		public bool withLink;

		/// <summary>
		/// A link to the profile photo, if available.
		/// </summary>
		[DataMember(Name = "photoLink")]
		public Uri photoLink;
	}

	/// <summary>
	/// The JSON keys are MIME types, so each member maps one export format by an explicit Name and
	/// the member names need not match the keys.
	/// </summary>
	[DataContract]
	public struct ExportLinks
	{
		/// <summary>
		/// A link that is absent from the reply leaves its member null, so check for null before
		/// use.
		/// </summary>
		[DataMember(Name = "text/html")]
		public Uri HTML;

		[DataMember(Name = "text/plain")]
		public Uri TEXT;

		[DataMember(Name = "application/rtf")]
		public Uri RTF;

		[DataMember(Name = "application/vnd.oasis.opendocument.text")]
		public Uri OpenDocument;

		[DataMember(Name = "application/pdf")]
		public Uri PDF;

		[DataMember(Name = "application/msword")]
		public Uri MicrosoftWord;

		[DataMember(Name = "application/vnd.ms-excel")]
		public Uri MicrosoftExcel;

		/// <summary>
		/// The key is matched exactly as written, including the "x-" prefix, so a reply keyed
		/// without it leaves this member null.
		/// </summary>
		[DataMember(Name = "application/x-vnd.oasis.opendocument.spreadsheet")]
		public Uri OpenOfficeSpreadsheet;

		[DataMember(Name = "image/jpeg")]
		public Uri JPEG;

		[DataMember(Name = "image/png")]
		public Uri PNG;

		[DataMember(Name = "image/svg+xml")]
		public Uri SVG;

		/// <summary>
		/// Keys that no member maps, such as other formats a reply may list, are dropped when read.
		/// </summary>
		[DataMember(Name = "application/vnd.openxmlformats-officedocument.presentationml.presentation")]
		public Uri PowerPoint;
	}
}
