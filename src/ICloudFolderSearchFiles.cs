/*
 * Defines the folder search contract. A folder reports the search options it honours through the
 * SearchCapability bitmask, and a caller fills SearchOptions and calls SearchFiles. SearchFiles
 * takes a callback that receives ICloudEntry arrays, and it also completes with an array of its
 * own. The date, kind and size enums use -1 for None and count up from 0. SearchResult and
 * SearchStatus give separate codes for completed, canceled and faulted outcomes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// The bits start at 0x0004, so SearchCurrentFolder | SearchSubFolders is 0x000C. Each on bit
    /// and its TurnOff partner, such as SearchFileContent (0x0080) and TurnOffSearchFileContent
    /// (0x0100), are separate flags, so both can be set at once.
    /// </summary>
    [Flags]
    public enum SearchCapability
    {
        SearchCurrentFolder          = 0x0004,
        SearchSubFolders             = 0x0008,
        UseDateModifiedSearch        = 0x0010,
        UseFileKindSearch            = 0x0020,
        UseFileSizeSearch            = 0x0040,
        SearchFileContent            = 0x0080,
        TurnOffSearchFileContent     = 0x0100,
        SearchSystemFiles            = 0x0200,
        TurnOffSearchSystemFiles     = 0x0400,
        SearchZippedFolders          = 0x0800,
        TurnOffSearchZippedFolders   = 0x1000,

        CurrentFolderNotSupport      = 0x2000,
    }

    public enum SearchFileDateModified
    {
        None           = -1,
        Today          = 0,
        Yesterday      = 1,
        ThisWeek       = 2,
        LastWeek       = 3,
        ThisMonth      = 4,
        LastMonth      = 5,
        ThisYear       = 6,
        LastYear       = 7,
    }

    public enum SearchFileKind
    {
        None        = -1, // Unknown
        Folder      = 0,  // File Folder
        Document    = 1,  // Document
        Movie       = 2,  // Video
        Music       = 3,  // Music
        Picture     = 4,  // Image
        Program     = 5,  // App
        ZipFile     = 6,  // Zip
        LHAFile     = 7,  // LHA
        AllArchives = 8,
        DiskImage   = 9,  // Disk image file
    }

    public enum SearchFileSize
    {
        None      = -1,
        Empty     = 0,
        Tiny      = 1,
        Small     = 2,
        Medium    = 3,
        Large     = 4,
        Huge      = 5,
        Gigantic  = 6,
    }

    /// <summary>
    /// A default SearchOptions has every bool false and every enum at 0, which means Today, Folder
    /// and Empty rather than None, so unused filters must be set to None explicitly.
    /// </summary>
    public struct SearchOptions
    {
        public bool IsAllSubfolders;
        public bool IsSearchContent;
        public bool IsSearchSystemFiles;
        public bool IsSearchZippedFolders;
        public SearchFileDateModified SearchFileDateModified;
        public SearchFileSize SearchFileSize;
        public SearchFileKind SearchFileKind;
    }

    public enum SearchResult
    {
        Completed = 0,
        Canceled  = 1,
        Faulted   = 2,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum SearchStatus
    {
        None           = -1,
        Searching      = 0,
        SearchCancel   = 1,
        SearchComplete = 2,
        SearchFaulted  = 3,
    }

    public interface ICloudFolderSearchFiles
    {
        SearchCapability SearchCapability { get; }

        Task<ICloudEntry[]> SearchFiles(string name,
            SearchOptions searchOptions,
            Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, 
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
