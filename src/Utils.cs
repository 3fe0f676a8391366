/*
 * Shared helpers for the storage code: a table from PickerId to a lowercase name, factories for
 * the (length, stream) → Task delegates that move transfer data, a cancellable one-shot delayed
 * call, file-name cleanup and name matching for slash-separated S3-style keys. The transfer
 * delegates ignore their length argument and differ in copy direction: download copies the stream
 * they are handed into the captured stream, while upload copies the captured stream into the one
 * they are handed. DelayExecute has a timer and a cancellation registration share one state
 * integer, so the action or the cancel callback runs at most once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CloudStorageService
{
    public static class Utils
    {
        public static readonly string SPLIT_GUID = "{5437DA0B-6ABA-49D2-ADB5-27AD150EA7B7}";
        public static readonly string NetLocationLoginFtpRegeditKey = "|FTPLoginUsername";
        public static readonly string CLSID_MY_COMPUTER = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
        public static readonly string CLSID_HOMEGROUP = "::{B4FB3F98-C1EA-428D-A78A-D1F5659CBA93}";
        public static readonly string CLSID_NETWORK = "::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}";
        public static readonly string CLSID_LIBRARIES = "::{031E4825-7B94-4DC3-B131-E946B44C8DD5}";
        public static readonly string CLSID_FAVORITES = "::{323CA680-C24D-4099-B94D-446DD2D7249E}";
        public static readonly string CLSID_QUICKACCESS = "::{679f85cb-0220-4080-b29b-5540cc05aab6}";
        public static readonly string CLDID_SHARED2MEFOLDER = "Shared2MeFolder";
        public static readonly string CLDID_SHAREDITEM = "SharedItem";
        public static readonly string ID_ALLCLOUDSERVICES = "AllCloudServices";

        /// <summary>
        /// Gives one lowercase name for each listed PickerId; using the indexer with an id not
        /// listed throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<PickerId, string> CloudMap = new Dictionary<PickerId, string>()
        {
            {PickerId.DropBox, "dropbox"},
            {PickerId.Box, "box"},
            {PickerId.SkyDrive, "skydrive"},
            {PickerId.GoogleDrive, "drive"},
            {PickerId.SugarSync, "sugarsync"},
            {PickerId.CloudMe, "cloudme"},
            {PickerId.FTP, "ftp"},
            {PickerId.AmazonS3, "amazon"},
            {PickerId.SharePoint, "sharepoint"},
            {PickerId.ZipShare, "zipshare"},
            {PickerId.MediaFire, "mediafire"},
            {PickerId.LocalComputer, "computer"},
            {PickerId.LocalLibrary, "library"},
            {PickerId.LocalNetwork, "network"},
            {PickerId.LocalFavorites, "favorites"},
            {PickerId.LocalHomeGroup, "homegroup"},
            {PickerId.Hightail, "hightail"},
            {PickerId.Office365, "office365"},
            {PickerId.LocalPortableDevice, "portabledevic"},
            {PickerId.SwiftStack, "swiftstack"},
            {PickerId.GoogleCloud, "googlecloud"},
            {PickerId.IbmCloud, "ibmcloud"},
            {PickerId.Rackspace, "rackspace"},
            {PickerId.Openstack, "openstack"},
            {PickerId.AlibabaCloud, "alibabacloud"},
            {PickerId.Wasabi, "wasabi"},
            {PickerId.S3Compatible, "s3compatible"},
            {PickerId.AzureBlob, "azureblob"},
            {PickerId.WebDAV, "webdav"},
            {PickerId.OVH, "ovh"},
            {PickerId.IONOS, "ionos"},
            {PickerId.TeamsSharePoint, "teamssharepoint"},
            {PickerId.NASCloud, "nascloud"},
            {PickerId.SFTP, "sftp"}
        };

        /// <summary>
        /// Ignores both arguments, for places that need a transfer delegate but have nothing to
        /// copy.
        /// </summary>
        public static Task EmptyDownloadUploadAction(long length, Stream reqStream)
        {
            return Task.Factory.CompletedTask();
        }

        /// <summary>
        /// The returned task is the copy of the received stream into the captured destination
        /// stream.
        /// </summary>
        public static Func<long, Stream, Task> DownloadAction(Stream stream)
        {
            return (length, respStream) => respStream.CopyToAsync(stream);
        }

        public static Func<long, Stream, Task> UploadAction(Stream stream)
        {
            return (length, reqStream) => stream.CopyToAsync(reqStream);
        }

        /// <summary>
        /// Like the simple overload, but copies with a 131072-byte buffer and passes the token,
        /// progress callback and range on to the CopyToAsync overload; range defaults to -1.
        /// </summary>
        public static Func<long, Stream, Task> DownloadAction(Stream stream, CancellationToken cancellationToken, Action<long> progress, long range = -1L)
        {
            return (length, respStream) => respStream.CopyToAsync(stream, 131072, cancellationToken, progress, range);
        }

        public static Func<long, Stream, Task> UploadAction(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return (length, reqStream) =>
            {
                // This runs inside the lambda, so it happens every time the delegate is invoked,
                // not once when the delegate is built.
                stream.SetPosition(0);
                return stream.CopyToAsync(reqStream, 131072, cancellationToken, progress, -1L);
            };
        }

        /// <summary>
        /// No-op callbacks for APIs that need a delegate where nothing should happen.
        /// </summary>
        public static void EmptyAction<T>(T t)
        {
        }

        public static void EmptyAction<T1, T2>(T1 t1, T2 t2)
        {
        }

        /// <summary>
        /// If the token is already canceled, only cancelAction runs. A delay of 0 runs the action
        /// synchronously on the caller's thread. With Timeout.Infinite no timer is created, so only
        /// cancellation can end the wait.
        /// </summary>
        public static void DelayExecute(int millisecondsDelay, CancellationToken cancellationToken, Action action, Action cancelAction = null)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                if (cancelAction != null)
                {
                    cancelAction();
                }
            }
            else if (millisecondsDelay == 0)
            {
                action();
            }
            else
            {
                // 0 means pending, 1 means the timer is assigned, and 2 means runOnce has run.
                // Exchange to 2 lets only the first of the timer and the cancellation go on.
                int state = 0;
                // Declared before runOnce so that the lambda captures the variable and sees the
                // registration assigned to it below.
                CancellationTokenRegistration ctr = new CancellationTokenRegistration();
                Timer timer = null;
                Action runOnce = () =>
                {
                    int exchange = Interlocked.Exchange(ref state, 2);
                    if (exchange == 2)
                        return;
                    // The timer is disposed here only when state was 1. If runOnce wins before the
                    // timer is stored, the CompareExchange below disposes it instead.
                    if (exchange == 1)
                        timer.Dispose();
                    ctr.Dispose();
                    // The token is checked again because runOnce can be reached from either the
                    // timer or the cancellation callback.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        action();
                    }
                    else
                    {
                        if (cancelAction != null)
                            cancelAction();
                    }
                };
                // A token that can never be canceled gets no registration, so ctr keeps its
                // default value.
                if (cancellationToken.CanBeCanceled)
                    ctr = cancellationToken.Register(runOnce);
                if (millisecondsDelay != Timeout.Infinite)
                {
                    // An infinite period makes the timer fire once. runOnce is passed as the timer
                    // state.
                    timer = new Timer(obj => ((Action)obj)(), runOnce, millisecondsDelay, Timeout.Infinite);
                    // This moves state from 0 to 1 only if runOnce has not run yet. If runOnce
                    // already set it to 2, the new timer is disposed here.
                    if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
                        timer.Dispose();
                }
            }
        }

        /// <summary>
        /// Strips every character that Path reports as invalid in a file name or a path. For
        /// example, "a:b?.txt" becomes "ab.txt". The pattern is rebuilt on each call.
        /// </summary>
        public static string RemoveInvalidCharactersInFileName(string filename)
        {
            string re = "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars())) + "]";
            Regex rgx = new Regex(re);
            return rgx.Replace(filename, string.Empty);
        }

        /// <summary>
        /// Matches the last segment of the key left after removing prefixLength characters. For
        /// example, "photos/2020/trip/" with prefix length 7 gives "2020/trip", then "TRIP".
        /// Contains is case-sensitive, so searchName must be uppercase to match. Remove throws if
        /// prefixLength exceeds the length.
        /// </summary>
        public static bool S3CloudIsFolderAndMatchSearch(string folderPath, int prefixLength, string searchName, bool searchSubFolder = true)
        {
            string name = string.Empty;
            if (searchSubFolder)
            {
                folderPath = folderPath.Remove(0, prefixLength);
                folderPath = folderPath.TrimEnd('/');
                int index = folderPath.LastIndexOf('/');
                name = folderPath.Substring(index + 1).ToUpper();
            }
            else
            {
                // Without subfolder search, the whole remainder is matched, including any trailing
                // slash.
                name = folderPath.Remove(0, prefixLength).ToUpper();
            }
            return name.Contains(searchName);
        }

        /// <summary>
        /// For example, "docs/a.txt" with prefix length 5 gives "a.txt". With no slash left,
        /// LastIndexOf returns -1 and Substring(0) keeps the whole name.
        /// </summary>
        public static bool S3CloudIsFileAndMatchSearch(string filePath, int prefixLength, string searchName)
        {
            filePath = filePath.Remove(0, prefixLength);
            int index = filePath.LastIndexOf('/');
            return filePath.Substring(index + 1).ToUpper().Contains(searchName);
        }
    }
}
