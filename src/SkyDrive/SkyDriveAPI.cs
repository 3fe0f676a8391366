/*
 * Wraps the storage REST endpoints under the base URL as task-returning static calls. Each call
 * asks oauth.CreateHttp for a request and sets its method and body. It then reads a JSON or stream
 * response and completes a TaskCompletionSource obtained from StartNewTCS. Most calls translate
 * failures themselves: an HTTP status from the WebException is checked first, then the transport
 * status when no response came back, and anything unmatched is rethrown as the original inner
 * exceptions. A request body is always written before the response is requested, so each method
 * chains those two steps in that order.
 */
using CloudStorageService.OAuth2;
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace CloudStorageService.SkyDrive
{
	static class SkyDriveAPI
	{
		/// <summary>
		/// Base for every id-based address; User, Shared and Quota spell the same prefix inline
		/// instead, so changing this constant does not move those three calls.
		/// </summary>
		private const string URL = "https://apis.live.net/v5.0/";

		/// <summary>
		/// Built once per target type and reused by every call. FolderCreationErrorSerializer also
		/// parses the error body in Rename, not only in CreateFolder.
		/// </summary>
		static readonly DataContractJsonSerializer UserSerializer = new DataContractJsonSerializer(typeof(User));
		static readonly DataContractJsonSerializer FileSerializer = new DataContractJsonSerializer(typeof(File));
		static readonly DataContractJsonSerializer FileListSerializer = new DataContractJsonSerializer(typeof(FileList));
		static readonly DataContractJsonSerializer LinkSerializer = new DataContractJsonSerializer(typeof(Link));
		static readonly DataContractJsonSerializer QuotaSerializer = new DataContractJsonSerializer(typeof(Quota));
		static readonly DataContractJsonSerializer FolderCreationErrorSerializer = new DataContractJsonSerializer(typeof(FolderCreationError));

		/// <summary>
		/// OAuth2 scope strings exposed for callers to request; nothing in this class reads them.
		/// </summary>
		public const string ContactsSkyDriveScope = "wl.contacts_skydrive";
		public const string SkyDriveScope = "wl.skydrive";
		public const string SkyDriveUpdateScope = "wl.skydrive_update";


		/// <summary>
		/// Fetches the signed-in user's profile from the fixed "me" address. Faults and
		/// cancellation are left to ContinueWithTCS with no Cloud* translation here.
		/// </summary>
		static public Task<User> User(OAuth2Service oauth)
		{
			return Task<User>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp("https://apis.live.net/v5.0/me")
					.ContinueWithTCS(tcs, req => req
						.GetJsonResponse<User>(UserSerializer)
						.ContinueWithTCS(tcs, user => tcs.TrySetResult(user))
					);
			});
		}

		/// <summary>
		/// Root and the other named-folder helpers are thin aliases that pass a fixed path to Get,
		/// so they share its 304, 404 and network mapping.
		/// </summary>
		static public Task<File> Root(OAuth2Service oauth)
		{
			return SkyDriveAPI.Get("me/skydrive", oauth);
		}

		/// <summary>
		/// Unlike Get, this inspects only the transport status, never an HTTP status code. A 404
		/// from this address therefore surfaces as the raw WebException.
		/// </summary>
		static public Task<File> Shared(OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp("https://apis.live.net/v5.0/me/skydrive/shared")
					.ContinueWithTCS(tcs, req => req
						.GetJsonResponse<File>(FileSerializer)
						.ContinueWith(task => {
							switch (task.Status) {
								case TaskStatus.RanToCompletion:
									tcs.TrySetResult(task.Result);
									break;
								case TaskStatus.Faulted:
									// InnerException is the first fault, which is the only one
									// tested for network conditions; the full InnerExceptions list
									// is forwarded otherwise.
									var webEx = task.Exception.InnerException as WebException;
									if (webEx != null) {
										// NameResolutionFailure is reported as no network at all,
										// while ConnectFailure means the host resolved but refused
										// or dropped the connection.
										if (webEx.Status == WebExceptionStatus.NameResolutionFailure) {
											tcs.TrySetException(new CloudNoNetworkConnnectionException(webEx));
										} else if (webEx.Status == WebExceptionStatus.ConnectFailure) {
											tcs.TrySetException(new CloudConnectFailureException(webEx));
										} else {
											tcs.TrySetException(task.Exception.InnerExceptions);
										}
									} else {
										tcs.TrySetException(task.Exception.InnerExceptions);
									}
									break;
								case TaskStatus.Canceled:
									tcs.TrySetCanceled();
									break;
							}
						}, TaskContinuationOptions.ExecuteSynchronously)
					);
			});
		}

		static public Task<File> CameraRoll(OAuth2Service oauth)
		{
			return SkyDriveAPI.Get("me/skydrive/camera_roll", oauth);
		}

		static public Task<File> MyDocuments(OAuth2Service oauth)
		{
			return SkyDriveAPI.Get("me/skydrive/my_documents", oauth);
		}

		static public Task<File> MyPhotos(OAuth2Service oauth)
		{
			return SkyDriveAPI.Get("me/skydrive/my_photos", oauth);
		}

		static public Task<File> PublicDocuments(OAuth2Service oauth)
		{
			return SkyDriveAPI.Get("me/skydrive/public_documents", oauth);
		}

		/// <summary>
		/// Resolves an id or relative path such as "me/skydrive/my_photos" to a File by appending
		/// it to URL. A 304 gives null, a 404 gives CloudFileNotFoundException carrying the id, and
		/// transport failures give the network exceptions.
		/// </summary>
		static public Task<File> Get(string id, OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + id)
					.ContinueWithTCS(tcs, req => req
						.GetJsonResponse<File>(FileSerializer)
						.ContinueWith(task => {
							switch (task.Status) {
								case TaskStatus.RanToCompletion:
									tcs.TrySetResult(task.Result);
									break;
								case TaskStatus.Faulted:
									// Each mapped case returns after setting tcs. The fall-through
									// to the generic TrySetException below runs only for statuses
									// and exception types that no case handled.
									var webEx = task.Exception.InnerException as WebException;
									if (webEx != null) {
										// A response exists only if the server answered. The HTTP
										// status is therefore checked before the transport status,
										// which is meaningful only when no response arrived.
										var response = webEx.Response as HttpWebResponse;
										if (response != null) {
											switch (response.StatusCode) {
												// A 304 completes successfully with a null File, so
												// callers must treat null as "no new data" rather
												// than as a failure.
												case HttpStatusCode.NotModified:
													response.Dispose();
													tcs.TrySetResult(null);
													return;
												// The error response is disposed before completing,
												// because it is never read further and would
												// otherwise keep its connection open.
												case HttpStatusCode.NotFound:
													response.Dispose();
													tcs.TrySetException(new CloudFileNotFoundException(id, webEx));
													return;
											}
										} else {
											// Reached only when the request never got an HTTP
											// answer, for example with the device offline.
											if (webEx.Status == WebExceptionStatus.NameResolutionFailure) {
												tcs.TrySetException(new CloudNoNetworkConnnectionException(webEx));
												return;
											} else if (webEx.Status == WebExceptionStatus.ConnectFailure) {
												tcs.TrySetException(new CloudConnectFailureException(webEx));
												return;
											}
										}
									}
									// Covers other HTTP statuses such as 401 or 500, and
									// exceptions that are not WebExceptions. All faults are passed
									// on unchanged.
									tcs.TrySetException(task.Exception.InnerExceptions);
									break;
								case TaskStatus.Canceled:
									tcs.TrySetCanceled();
									break;
							}
						}, TaskContinuationOptions.ExecuteSynchronously)
					);
			});
		}

		/// <summary>
		/// Lists a folder's children via "&lt;folderId&gt;/files". The error mapping matches Get,
		/// with the folder id placed in the not-found exception; the two transport checks simply
		/// run in the opposite order.
		/// </summary>
		static public Task<FileList> List(string folderId, OAuth2Service oauth)
		{
			return Task<FileList>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + folderId + "/files")
					.ContinueWithTCS(tcs, req => req
						.GetJsonResponse<FileList>(FileListSerializer)
						.ContinueWith(task => {
							switch (task.Status) {
								case TaskStatus.RanToCompletion:
									tcs.TrySetResult(task.Result);
									break;
								case TaskStatus.Faulted:
									var webEx = task.Exception.InnerException as WebException;
									if (webEx != null) {
										var response = webEx.Response as HttpWebResponse;
										if (response != null) {
											switch (response.StatusCode) {
												case HttpStatusCode.NotModified:
													response.Dispose();
													tcs.TrySetResult(null);
													return;
												case HttpStatusCode.NotFound:
													response.Dispose();
													tcs.TrySetException(new CloudFileNotFoundException(folderId, webEx));
													return;
											}
										} else {
											if (webEx.Status == WebExceptionStatus.ConnectFailure) {
												tcs.TrySetException(new CloudConnectFailureException(webEx));
												return;
											} else if (webEx.Status == WebExceptionStatus.NameResolutionFailure) {
												tcs.TrySetException(new CloudNoNetworkConnnectionException(webEx));
												return;
											}
										}
									}
									tcs.TrySetException(task.Exception.InnerExceptions);
									break;
								case TaskStatus.Canceled:
									tcs.TrySetCanceled();
									break;
							}
						}, TaskContinuationOptions.ExecuteSynchronously)
					);
			});
		}

		/// <summary>
		/// Creates a child folder by POSTing a JSON name to the parent's address. If the server
		/// rejects it with a readable error body, the body's code selects a specific Cloud*
		/// exception.
		/// </summary>
		static public Task<File> CreateFolder(string name, string parentId, OAuth2Service oauth)
		{
			// A null parent means the drive root, so the request goes to URL + "me/skydrive".
			if (parentId == null) parentId = "me/skydrive";
			return Task<File>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + parentId)
					.ContinueWithTCS(tcs, req => {
						req.Method = "POST";
						req.ContentType = "application/json";
						// With name "Reports" the body is {name:"Reports"}; the doubled braces in
						// the format string emit literal braces.
						req.SetStringBody(string.Format("{{name:\"{0}\"}}", name))
							.ContinueWith(task => {
								switch (task.Status) {
									case TaskStatus.RanToCompletion:
										// The response is requested only after the body write has
										// completed; the nested continuations enforce that order.
										req
											.GetJsonResponse<File>(FileSerializer)
											.ContinueWith(task1 => {
												switch (task1.Status) {
													case TaskStatus.RanToCompletion:
														tcs.TrySetResult(task1.Result);
														break;
													case TaskStatus.Faulted:
														// task1 faults cover server rejections. task, below,
														// faults only when writing the body fails.
														var responseEx = task1.Exception.InnerException as WebException;
														if (responseEx != null) {
															var response = responseEx.Response as HttpWebResponse;
															if (response != null) {
																// Parses the server's JSON error body from the
																// failed response into the same FolderCreationError
																// shape used by Rename.
																response
																	.GetJsonResponse<FolderCreationError>(FolderCreationErrorSerializer)
																	.ContinueWith(task2 => {
																		if (task2.Status == TaskStatus.RanToCompletion) {
																			var error = task2.Result;
																			// Codes map as follows: an existing name gives
																			// duplicate; invalid or missing parameters or body
																			// give invalid name; resource_not_found gives not
																			// found; parameter_too_large gives name too long;
																			// any other code gives CloudUnknownException with
																			// the raw code.
																			if (error.errorDetails.code == "resource_already_exists") {
																				tcs.TrySetException(new CloudDuplicateFileNameException(error.errorDetails.message, responseEx));
																			} else if (error.errorDetails.code == "request_parameter_invalid"
																					|| error.errorDetails.code == "request_body_invalid"
																					|| error.errorDetails.code == "request_parameter_missing") {
																				tcs.TrySetException(new CloudInvaildFileNameException(error.errorDetails.message, responseEx));
																			} else if (error.errorDetails.code == "resource_not_found") {
																				tcs.TrySetException(new CloudFileNotFoundException(error.errorDetails.message, null, responseEx));
																			} else if (error.errorDetails.code == "request_parameter_too_large") {
																				tcs.TrySetException(new CloudNameTooLongException(error.errorDetails.message, responseEx));
																			} else {
																				tcs.TrySetException(new CloudUnknownException(error.errorDetails.message, error.errorDetails.code, responseEx));
																			}
																		} else {
																			// Reading Exception marks the failed parse as
																			// observed so the runtime does not report it as an
																			// unobserved task exception. The original request
																			// failure is reported instead.
																			_ = task2.Exception;
																			tcs.TrySetException(task1.Exception.InnerExceptions);
																		}
																	}, TaskContinuationOptions.ExecuteSynchronously);
																// Leaves the switch so the generic TrySetException
																// below is skipped; the error-body continuation
																// alone completes tcs on this path.
																break;
															}
														}
														// Reached when the fault is not a WebException or
														// carries no HTTP response, so there is no error
														// body to parse.
														tcs.TrySetException(task1.Exception.InnerExceptions);
														break;
													case TaskStatus.Canceled:
														tcs.TrySetCanceled();
														break;
												}
											}, TaskContinuationOptions.ExecuteSynchronously);
										break;
									case TaskStatus.Faulted:
										// Body-write failures get only the transport mapping,
										// since no HTTP status exists yet.
										var webEx = task.Exception.InnerException as WebException;
										if (webEx != null) {
											if (webEx.Status == WebExceptionStatus.ConnectFailure) {
												tcs.TrySetException(new CloudConnectFailureException(webEx));
											} else if (webEx.Status == WebExceptionStatus.NameResolutionFailure) {
												tcs.TrySetException(new CloudNoNetworkConnnectionException(webEx));
											} else {
												tcs.TrySetException(task.Exception.InnerExceptions);
											}
										} else {
											tcs.TrySetException(task.Exception.InnerExceptions);
										}
										break;
									case TaskStatus.Canceled:
										tcs.TrySetCanceled();
										break;
								}
							}, TaskContinuationOptions.ExecuteSynchronously);
					});
			});
		}

		/// <summary>
		/// Sends DELETE to the item's address. Success yields no value; the response is disposed
		/// immediately because its content is not used.
		/// </summary>
		static public Task Delete(string id, OAuth2Service oauth)
		{
			return Task.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + id)
					.ContinueWithTCS(tcs, req => {
						req.Method = "DELETE";
						req.GetResponseAsync()
							.ContinueWithTCSTask(tcs, task => {
								switch (task.Status) {
									case TaskStatus.RanToCompletion:
										// Disposing the successful response releases the
										// connection before tcs completes.
										task.Result.Dispose();
										tcs.TrySetResult();
										break;
									case TaskStatus.Faulted:
										var webEx = task.Exception.InnerException as WebException;
										if (webEx != null) {
											var response = webEx.Response as HttpWebResponse;
											if (response != null) {
												if (response.StatusCode == HttpStatusCode.NotFound) {
													response.Dispose();
													tcs.TrySetException(new CloudFileNotFoundException(id, webEx));
													return;
												}
											} else {
												if (webEx.Status == WebExceptionStatus.ConnectFailure) {
													tcs.TrySetException(new CloudConnectFailureException(webEx));
													return;
												} else if (webEx.Status == WebExceptionStatus.NameResolutionFailure) {
													tcs.TrySetException(new CloudNoNetworkConnnectionException(webEx));
													return;
												}
											}
										}
										tcs.TrySetException(task.Exception.InnerExceptions);
										break;
									case TaskStatus.Canceled:
										tcs.TrySetCanceled();
										break;
								}
							});
					});
			});
		}

		/// <summary>
		/// Renames by PUTting {name:"..."} to the item. The flow and error-code mapping mirror
		/// CreateFolder, except that request_parameter_missing falls to the unknown branch. Faults
		/// here also pass only the first InnerException, not the whole list.
		/// </summary>
		static public Task<File> Rename(string name, string id, OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + id)
					.ContinueWithTCS(tcs, req => {
						req.Method = "PUT";
						req.ContentType = "application/json";
						req.SetStringBody(string.Format("{{name:\"{0}\"}}", name))
							.ContinueWith(task => {
								switch (task.Status) {
									case TaskStatus.RanToCompletion:
										req
											.GetJsonResponse<File>(FileSerializer)
											.ContinueWith(task1 => {
												switch (task1.Status) {
													case TaskStatus.RanToCompletion:
														tcs.TrySetResult(task1.Result);
														break;
													case TaskStatus.Faulted:
														var responseEx = task1.Exception.InnerException as WebException;
														if (responseEx != null) {
															var response = responseEx.Response as HttpWebResponse;
															if (response != null) {
																// A failed parse of the error body falls back to the
																// original request failure.
																response
																	.GetJsonResponse<FolderCreationError>(FolderCreationErrorSerializer)
																	.ContinueWith(task2 => {
																		if (task2.Status == TaskStatus.RanToCompletion) {
																			var error = task2.Result;
																			if (error.errorDetails.code == "resource_already_exists") {
																				tcs.TrySetException(new CloudDuplicateFileNameException(error.errorDetails.message, responseEx));
																			} else if (error.errorDetails.code == "request_parameter_invalid"
																					|| error.errorDetails.code == "request_body_invalid") {
																				tcs.TrySetException(new CloudInvaildFileNameException(error.errorDetails.message, responseEx));
																			} else if (error.errorDetails.code == "resource_not_found") {
																				tcs.TrySetException(new CloudFileNotFoundException(error.errorDetails.message, null, responseEx));
																			} else if (error.errorDetails.code == "request_parameter_too_large") {
																				tcs.TrySetException(new CloudNameTooLongException(error.errorDetails.message, responseEx));
																			} else {
																				tcs.TrySetException(new CloudUnknownException(error.errorDetails.message, error.errorDetails.code, responseEx));
																			}
																		} else {
																			_ = task2.Exception;
																			tcs.TrySetException(task1.Exception.InnerException);
																		}
																	}, TaskContinuationOptions.ExecuteSynchronously);
																break;
															}
														}
														// Handles non-web faults or faults with no response
														// body.
														tcs.TrySetException(task1.Exception.InnerException);
														break;
													case TaskStatus.Canceled:
														tcs.TrySetCanceled();
														break;
												}
											}, TaskContinuationOptions.ExecuteSynchronously);
										break;
									case TaskStatus.Faulted:
										var webEx = task.Exception.InnerException as WebException;
										if (webEx != null) {
											if (webEx.Status == WebExceptionStatus.ConnectFailure) {
												tcs.TrySetException(new CloudConnectFailureException(webEx));
											} else if (webEx.Status == WebExceptionStatus.NameResolutionFailure) {
												tcs.TrySetException(new CloudNoNetworkConnnectionException(webEx));
											} else {
												tcs.TrySetException(task.Exception.InnerExceptions);
											}
										} else {
											tcs.TrySetException(task.Exception.InnerExceptions);
										}
										break;
									case TaskStatus.Canceled:
										tcs.TrySetCanceled();
										break;
								}
							}, TaskContinuationOptions.ExecuteSynchronously);
					});
			});
		}

		/// <summary>
		/// Issues the custom HTTP verb MOVE with {destination:"&lt;folderId&gt;"} and resolves to
		/// the moved item. All failures go through ContinueWithTCS and CompleteWithTCS with no
		/// Cloud* mapping here.
		/// </summary>
		static public Task<File> Move(string id, string folderId, OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + id)
					.ContinueWithTCS(tcs, (HttpWebRequest req) => {
						// HttpWebRequest accepts a non-standard method string, which this endpoint
						// expects for moves.
						req.Method = "MOVE";
						req.ContentType = "application/json";
						req.SetStringBody(string.Format(
								"{{destination:\"{0}\"}}", 
								folderId
							))
							.ContinueWithTCS(tcs, () => req
								.GetJsonResponse<File>(FileSerializer)
								.CompleteWithTCS(tcs)
							);
					});
			});
		}

		/// <summary>
		/// Same as Move but with the COPY verb. The result is the File describing the new copy.
		/// </summary>
		static public Task<File> Copy(string id, string folderId, OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + id)
					.ContinueWithTCS(tcs, (HttpWebRequest req) => {
						req.Method = "COPY";
						req.ContentType = "application/json";
						req.SetStringBody(string.Format(
								"{{destination:\"{0}\"}}",
								folderId
							))
							.ContinueWithTCS(tcs, () => req
								.GetJsonResponse<File>(FileSerializer)
								.CompleteWithTCS(tcs)
							);
					});
			});
		}

		/// <summary>
		/// streamAction receives what is presumably the content length together with the response
		/// stream. The returned task completes only after the Task returned by streamAction has
		/// completed. A rangeSize other than -1 asks for that many bytes from rangeOffset.
		/// </summary>
		static public Task Download(string fileId, Func<long, Stream, Task> streamAction, OAuth2Service oauth, long rangeOffset = 0, long rangeSize = -1)
		{
			return Task.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + fileId + "/content")
					.ContinueWithTCS(tcs, req => {
						// AddRange takes an inclusive end, hence the minus one. For example,
						// offset 100 and size 50 request bytes 100 through 149. The default of -1
						// requests the whole file.
						if (rangeSize != -1) req.AddRange(rangeOffset, rangeOffset + rangeSize - 1);
						req
						.GetStreamResponse(streamAction)
						.ContinueWithTCS(tcs, () => tcs.TrySetResult());
					});
			});
		}

		/// <summary>
		/// Adapts a plain destination stream into the callback form via Utils.DownloadAction and
		/// downloads the whole file.
		/// </summary>
		static public Task Download(string fileId, Stream stream, OAuth2Service oauth)
		{
			return SkyDriveAPI.Download(fileId, Utils.DownloadAction(stream), oauth);
		}

		static public Task Download(Uri uri, Func<long, Stream, Task> streamAction, OAuth2Service oauth)
		{
			// Downloads from an absolute URI, such as a link returned elsewhere, after adding
			// AVoverride=1 to its query string.
			var builder = new UriBuilder(uri);
			var query = builder.Query;
			// Query includes its leading '?', so length 0 or 1 means there are no parameters.
			// Otherwise the '?' is stripped before reassigning, because the setter adds its own.
			// For example, "?a=b" becomes "a=b&AVoverride=1".
			if (query.Length <= 1) {
				builder.Query = "AVoverride=1";
			} else {
				builder.Query = query.Substring(1) + "&AVoverride=1";
			}
			return Task.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(builder.Uri)
					.ContinueWithTCS(tcs, req => req
						.GetStreamResponse(streamAction)
						.ContinueWith(task => {
							switch (task.Status) {
								case TaskStatus.RanToCompletion:
									tcs.TrySetResult();
									break;
								case TaskStatus.Faulted:
									var webEx = task.Exception.InnerException as WebException;
									// An IOException here means the stream broke mid-transfer,
									// reported as CloudConnectionClosedException; web failures are
									// tested first.
									var ioEx = task.Exception.InnerException as IOException;
									if (webEx != null && webEx.Status == WebExceptionStatus.ConnectFailure) {
										tcs.TrySetException(new CloudConnectFailureException(webEx));
									} else if (webEx != null && webEx.Status == WebExceptionStatus.NameResolutionFailure) {
										tcs.TrySetException(new CloudNoNetworkConnnectionException(webEx));
									} else if (ioEx != null) {
										tcs.TrySetException(new CloudConnectionClosedException(ioEx));
									} else {
										tcs.TrySetException(task.Exception.InnerException);
									}
									break;
								case TaskStatus.Canceled:
									tcs.TrySetCanceled();
									break;
							}
						}, TaskContinuationOptions.ExecuteSynchronously)
					);
			});
		}

		static public Task Download(Uri uri, Stream stream, OAuth2Service oauth)
		{
			return SkyDriveAPI.Download(uri, Utils.DownloadAction(stream), oauth);
		}
		
		/// <summary>
		/// Creates or overwrites a file by name in a folder, streaming length bytes supplied by
		/// streamAction. Resolves to the id of the stored file.
		/// </summary>
		static public Task<string> Upload(string fileName, string folderId, long length, Func<long, Stream, Task> streamAction, OAuth2Service oauth)
		{
			return Task<string>.Factory.StartNewTCS(tcs => {
				// The name is percent-escaped as one path segment; for example, "a b.txt" becomes
				// "a%20b.txt".
				oauth.CreateHttp(URL + folderId + "/files/" + Uri.EscapeDataString(fileName))
					.ContinueWithTCS(tcs, req => {
						req.Method = "PUT";
						req
							.SetStreamBody(length, streamAction)
							.ContinueWith(task => {
								switch (task.Status) {
									case TaskStatus.RanToCompletion:
										// The response is read only after the body is fully
										// written, and only the File's id is handed back.
										req.GetJsonResponse<File>(FileSerializer).ContinueWithTCS(tcs, result => tcs.SetResult(result.id));
										break;
									case TaskStatus.Faulted:
										var webEx = task.Exception.InnerException as WebException;
										var ioEx = task.Exception.InnerException as IOException;
										if (webEx != null && webEx.Status == WebExceptionStatus.ConnectFailure) {
											tcs.TrySetException(new CloudConnectFailureException(webEx));
										} else if (webEx != null && webEx.Status == WebExceptionStatus.NameResolutionFailure) {
											tcs.TrySetException(new CloudNoNetworkConnnectionException(webEx));
										} else if (ioEx != null) {
											tcs.TrySetException(new CloudConnectionClosedException(ioEx));
										} else {
											tcs.TrySetException(task.Exception.InnerException);
										}
										break;
									case TaskStatus.Canceled:
										tcs.TrySetCanceled();
										break;
								}
							}, TaskContinuationOptions.ExecuteSynchronously);
					});
			});
		}

		/// <summary>
		/// Variant that uploads an existing stream by name. Errors are left to ContinueWithTCS
		/// without Cloud* mapping.
		/// </summary>
		static public Task<string> Upload(string fileName, string folderId, Stream stream, OAuth2Service oauth)
		{
			return Task<string>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + folderId + "/files/" + Uri.EscapeDataString(fileName))
					.ContinueWithTCS(tcs, req => {
						req.Method = "PUT";
						req
							.SetBody(stream)
							.ContinueWithTCS(tcs, () => req
								.GetJsonResponse<File>(FileSerializer)
								.ContinueWithTCS(tcs, result => tcs.SetResult(result.id))
							);
					});
			});
		}

		/// <summary>
		/// Overwrites the content of an existing file, addressed by id through "/content". The File
		/// returned by the server is passed on by CompleteWithTCS rather than exposed as a result.
		/// </summary>
		static public Task Upload(string fileId, long length, Func<long, Stream, Task> streamAction, OAuth2Service oauth)
		{
			return Task.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + fileId + "/content")
					.ContinueWithTCS(tcs, req => {
						req.Method = "PUT";
						req
							.SetStreamBody(length, streamAction)
							.ContinueWithTCS(tcs, () => req
								.GetJsonResponse<File>(FileSerializer)
								.CompleteWithTCS(tcs)
							);
					});
			});
		}

		/// <summary>
		/// Stream-body version of the content overwrite above, with the same response handling.
		/// </summary>
		static public Task Upload(string fileId, Stream stream, OAuth2Service oauth)
		{
			return Task.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + fileId + "/content")
					.ContinueWithTCS(tcs, req => {
						req.Method = "PUT";
						req
							.SetBody(stream)
							.ContinueWithTCS(tcs, () => req
								.GetJsonResponse<File>(FileSerializer)
								.CompleteWithTCS(tcs)
							);
					});
			});
		}

		/// <summary>
		/// Requests a read-only sharing link for an item and resolves to its Uri taken from the
		/// Link response.
		/// </summary>
		static public Task<Uri> ShareReadLink(string fileId, OAuth2Service oauth)
		{
			return Task<Uri>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp(URL + fileId + "/shared_read_link")
					.ContinueWithTCS(tcs, req => {
						req.Method = "GET";
						req.GetJsonResponse<Link>(LinkSerializer).ContinueWith(task => {
							switch (task.Status) {
								case TaskStatus.RanToCompletion:
									// The link field of the parsed Link object becomes the result
									// directly.
									tcs.TrySetResult(task.Result.link);
									break;
								case TaskStatus.Faulted:
									var webEx = task.Exception.InnerException as WebException;
									var ioEx = task.Exception.InnerException as IOException;
									if (webEx != null && webEx.Status == WebExceptionStatus.ConnectFailure) {
										tcs.TrySetException(new CloudConnectFailureException(webEx));
									} else if (webEx != null && webEx.Status == WebExceptionStatus.NameResolutionFailure) {
										tcs.TrySetException(new CloudNoNetworkConnnectionException(webEx));
									} else if (ioEx != null) {
										tcs.TrySetException(new CloudConnectionClosedException(ioEx));
									} else {
										tcs.TrySetException(task.Exception.InnerException);
									}
									break;
								case TaskStatus.Canceled:
									tcs.TrySetCanceled();
									break;
							}
						}, TaskContinuationOptions.ExecuteSynchronously);
					});
			});

		}

		/// <summary>
		/// Reads the account's storage quota from the fixed quota address, with no Cloud* error
		/// translation.
		/// </summary>
		static public Task<Quota> Quota(OAuth2Service oauth)
		{
			return Task<Quota>.Factory.StartNewTCS(tcs => {
				oauth.CreateHttp("https://apis.live.net/v5.0/me/skydrive/quota")
					.ContinueWithTCS(tcs, req => req
						.GetJsonResponse<Quota>(QuotaSerializer)
						.ContinueWithTCS(tcs, quota => tcs.TrySetResult(quota))
					);
			});
		}
	}
}
