/*
 * Wraps Google Drive v2 REST calls and the OAuth2 user-info endpoint as Tasks. Each public method
 * builds its JSON body or query string first. It then gets a request from
 * OAuth2Service.CreateHttp, sets the verb and body, and reads the reply through one of the shared
 * JSON serializers. The outcome is written into the TaskCompletionSource handed to its lambda,
 * which is what the returned Task reports. Most methods translate WebException statuses and HTTP
 * codes into the Cloud* exceptions, and pass anything unrecognised through unchanged; a few
 * methods do no mapping at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;


namespace CloudStorageService.GoogleDrive
{
	internal static class GoogleDriveAPI
	{
		/// <summary>
		/// OAuth2 scope strings offered to callers, ranging from per-file access (drive.file) to
		/// the whole drive (drive); no method in this class sends them itself.
		/// </summary>
		public const String FileScope = "https://www.googleapis.com/auth/drive.file";
		public const String AllScope = "https://www.googleapis.com/auth/drive";
		public const String AppsScope = "https://www.googleapis.com/auth/drive.apps";
		public const String ReadOnlyScope = "https://www.googleapis.com/auth/drive.readonly";
		public const String ReadOnlyMetadataScope = "https://www.googleapis.com/auth/drive.readonly.metadata";

		/// <summary>
		/// Files collection endpoint: item calls append '/' plus the file id, and List appends a
		/// "?q=" query string.
		/// </summary>
		public const String URL = "https://www.googleapis.com/drive/v2/files";

		/// <summary>
		/// Ends with a slash, so Upload appends the file id straight after it and then
		/// "?uploadType=media".
		/// </summary>
		public const String UploadURL = "https://www.googleapis.com/upload/drive/v2/files/";

		/// <summary>
		/// ShareReadLink appends the file id to build the link it returns.
		/// </summary>
		public const String SharedReadURL = "https://docs.google.com/open?id=";

		public const String AboutURL = "https://www.googleapis.com/drive/v2/about";

		public const String UserInfoURL = "https://www.googleapis.com/oauth2/v1/userinfo";

		/// <summary>
		/// Drive's folder MIME type; passing it as contentType to Create makes the new item a
		/// folder.
		/// </summary>
		public const String FolderContentType = "application/vnd.google-apps.folder";

		/// <summary>
		/// One serializer per result type, built once and reused by every call in this class.
		/// </summary>
		private static readonly DataContractJsonSerializer FileSerializer = new DataContractJsonSerializer(typeof(File));
		private static readonly DataContractJsonSerializer FileListSerializer = new DataContractJsonSerializer(typeof(FileList));
		private static readonly DataContractJsonSerializer AboutSerializer = new DataContractJsonSerializer(typeof(About));
		private static readonly DataContractJsonSerializer UserSerializer = new DataContractJsonSerializer(typeof(User));


		/// <summary>
		/// Reads a file's metadata. Success yields the parsed File. HTTP 304 yields a null result
		/// instead of an error, and HTTP 404 becomes CloudFileNotFoundException carrying fileId.
		/// Every other failure forwards all the original inner exceptions.
		/// </summary>
		public static Task<File> Get(String fileId, OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(URL + '/' + fileId).ContinueWithTCS(tcs, req =>
				{
					req.GetJsonResponse<File>(FileSerializer).ContinueWith(task =>
					{
						switch (task.Status)
						{
							case TaskStatus.RanToCompletion:

								tcs.TrySetResult(task.Result);
								break;

							case TaskStatus.Faulted:

								// Only a WebException that has an HttpWebResponse attached has a
								// status code to inspect; any other fault is forwarded as it is.
								var ex = task.Exception.InnerException as WebException;
								if (ex != null)
								{
									var resp = ex.Response as HttpWebResponse;
									if (resp != null)
									{
										switch (resp.StatusCode)
										{
											case HttpStatusCode.NotModified:
												// The error response is disposed before completing,
												// so its connection is released; in the 304 and 404
												// cases the original exception is replaced rather
												// than forwarded.
												resp.Dispose();
												tcs.TrySetResult(null);
												break;

											case HttpStatusCode.NotFound:
												resp.Dispose();
												tcs.TrySetException(new CloudFileNotFoundException(fileId, ex));
												break;

											default:
												tcs.TrySetException(task.Exception.InnerExceptions);
												break;
										}
									}
									else
									{
										tcs.TrySetException(task.Exception.InnerExceptions);
									}
								}
								else
								{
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
		/// Creates a file or folder by POSTing metadata. For example, name x, parent p and the
		/// folder type give
		/// {"title":"x","parents":[{"id":"p"}],"mimeType":"application/vnd.google-apps.folder"}. A
		/// null parent or content type just drops that member.
		/// </summary>
		public static Task<File> Create(String name, String parentFolderId, String contentType, OAuth2Service oauth)
		{
			// Backslashes are escaped before quotes; the other order would double the backslash
			// just added for each quote. a"b becomes "a\"b".
			var json = new StringBuilder(@"{""title"":""").Append(name.Replace(@"\", @"\\").Replace("\"", "\\\"")).Append('"');
			if (parentFolderId != null)
				json.Append(@",""parents"":[{""id"":""").Append(parentFolderId).Append(@"""}]");
			if (contentType != null)
				json.Append(@",""mimeType"":""").Append(contentType).Append('"');
			json.Append('}');

			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(URL).ContinueWithTCS(tcs, req =>
				{
					req.Method = "POST";
					req.ContentType = "application/json";

					// The body has to be written before the response is requested, so the response
					// read only starts once this write has finished.
					req.SetStringBody(json.ToString()).ContinueWith(task =>
					{
						switch (task.Status)
						{
							case TaskStatus.RanToCompletion:

								// A failure while reading the response does not go through the
								// mapping below, which covers only the body write.
								req.GetJsonResponse<File>(FileSerializer).CompleteWithTCS(tcs);
								break;

							case TaskStatus.Faulted:

								var ex = task.Exception.InnerException as WebException;
								if (ex != null)
								{
									// A refused or unreachable host becomes
									// CloudConnectFailureException, and a DNS failure becomes
									// CloudNoNetworkConnnectionException.
									if (ex.Status == WebExceptionStatus.ConnectFailure)
									{
										tcs.TrySetException(new CloudConnectFailureException(ex));
									}
									else if (ex.Status == WebExceptionStatus.NameResolutionFailure)
									{
										tcs.TrySetException(new CloudNoNetworkConnnectionException(ex));
									}
									else
									{
										tcs.TrySetException(task.Exception.InnerExceptions);
									}
								}
								else
								{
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
		/// Lists files matching a Drive search query. For example, key Trash with folderId abc
		/// gives "?q=trashed=True and 'abc' in parents". Each non-null argument adds one "and"
		/// clause.
		/// </summary>
		public static Task<FileList> List(String folderId, String fileName, String owner, OAuth2Service oauth, KnownFolderKey key)
		{
			// A bool formats as True or False, so only the Trash key lists trashed items and every
			// other key lists untrashed ones.
			String listQuery = String.Format(@"?q=trashed={0}", key == KnownFolderKey.Trash);

			if (folderId != null)
			{
				listQuery += String.Format(" and '{0}' in parents", folderId);
			}

			if (fileName != null)
			{
				// Backslash, single quote and double quote are escaped for the query's quoted
				// literal, and the result is then URL-encoded; folderId and owner are inserted as
				// given.
				fileName = fileName.Replace(@"\", @"\\").Replace("'", @"\'").Replace("\"", "\\\"");

				listQuery += String.Format(" and title='{0}'", Uri.EscapeDataString(fileName));
			}

			if (owner != null)
			{
				// The owner is used only for Share, which excludes that owner's files, and Sync,
				// which keeps only them; other keys ignore owner.
				if (key == KnownFolderKey.Share)
				{
					listQuery += String.Format(" and not '{0}' in owners", owner);
				}
				else if (key == KnownFolderKey.Sync)
				{
					listQuery += String.Format(" and '{0}' in owners", owner);
				}
			}

			return Task<FileList>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(URL + listQuery).ContinueWithTCS(tcs, req =>
				{
					req.GetJsonResponse<FileList>(FileListSerializer).ContinueWith(task =>
					{
						switch (task.Status)
						{
							case TaskStatus.RanToCompletion:

								tcs.TrySetResult(task.Result);
								break;

							case TaskStatus.Faulted:

								// Besides 304 (null result) and 404, this maps 500 and 503 to
								// their own exceptions. Network failures are checked only when no
								// HTTP response came back. The 404 reports folderId, which is null
								// when no folder filter was given.
								var ex = task.Exception.InnerException as WebException;
								if (ex != null)
								{
									var resp = ex.Response as HttpWebResponse;
									if (resp != null)
									{
										switch (resp.StatusCode)
										{
											case HttpStatusCode.NotModified:
												resp.Dispose();
												tcs.TrySetResult(null);
												break;

											case HttpStatusCode.NotFound:
												resp.Dispose();
												tcs.TrySetException(new CloudFileNotFoundException(folderId, ex));
												break;

											case HttpStatusCode.InternalServerError:
												resp.Dispose();
												tcs.TrySetException(new CloudInternalServerErrorException(ex));
												break;

											case HttpStatusCode.ServiceUnavailable:
												resp.Dispose();
												tcs.TrySetException(new CloudServiceUnavailableException(ex));
												break;

											default:
												tcs.TrySetException(task.Exception.InnerExceptions);
												break;
										}
									}
									else if (ex.Status == WebExceptionStatus.NameResolutionFailure)
									{
										tcs.TrySetException(new CloudNoNetworkConnnectionException(ex));
									}
									else if (ex.Status == WebExceptionStatus.ConnectFailure)
									{
										tcs.TrySetException(new CloudConnectFailureException(ex));
									}
									else
									{
										tcs.TrySetException(task.Exception.InnerExceptions);
									}
								}
								else
								{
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
		/// Streams the content at url through streamAction. A bare IOException, raised when the
		/// connection drops mid-stream, becomes CloudConnectionClosedException. A byte range
		/// (rangeSize != -1) is asked for with a Range header; -1 means the whole content.
		/// </summary>
		public static Task Download(String url, Func<Int64, Stream, Task> streamAction, OAuth2Service oauth, Int64 rangeOffset = 0, Int64 rangeSize = -1)
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(url).ContinueWithTCS(tcs, req =>
				{
					// The Range end is inclusive, so offset 100 with size 50 asks for bytes 100 to
					// 149.
					if (rangeSize != -1)
						req.AddRange(rangeOffset, rangeOffset + rangeSize - 1);

					req.GetStreamResponse(streamAction).ContinueWith(task =>
					{
						switch (task.Status)
						{
							case TaskStatus.RanToCompletion:

								tcs.TrySetResult();
								break;

							case TaskStatus.Faulted:

								var ex = task.Exception.InnerException as WebException;
								if (ex != null)
								{
									if (ex.Status == WebExceptionStatus.ConnectFailure)
									{
										tcs.TrySetException(new CloudConnectFailureException(ex));
									}
									else if (ex.Status == WebExceptionStatus.NameResolutionFailure)
									{
										tcs.TrySetException(new CloudNoNetworkConnnectionException(ex));
									}
									else
									{
										// Here only the first inner exception is forwarded,
										// whereas Get and List forward all of them.
										tcs.TrySetException(task.Exception.InnerException);
									}
								}
								else
								{
									// A non-web IOException from reading the stream is reported as
									// CloudConnectionClosedException.
									var ioex = task.Exception.InnerException as IOException;
									if (ioex != null)
									{
										tcs.TrySetException(new CloudConnectionClosedException(ioex));
									}
									else
									{
										tcs.TrySetException(task.Exception.InnerException);
									}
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
		/// Replaces the content of the existing file fileId with a media-only PUT. The body is
		/// declared as length bytes and written by streamAction, and the reply is parsed as the
		/// updated File. Errors in writing the body are mapped as in Download; errors in reading
		/// the reply are not mapped here.
		/// </summary>
		public static Task<File> Upload(String fileId, Int64 length, Func<Int64, Stream, Task> streamAction, OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(UploadURL + fileId + "?uploadType=media").ContinueWithTCS(tcs, req =>
				{
					req.Method = "PUT";

					req.SetStreamBody(length, streamAction).ContinueWith(task =>
					{
						switch (task.Status)
						{
							case TaskStatus.RanToCompletion:

								req.GetJsonResponse<File>(FileSerializer).CompleteWithTCS(tcs);
								break;

							case TaskStatus.Faulted:

								var ex = task.Exception.InnerException as WebException;
								if (ex != null)
								{
									if (ex.Status == WebExceptionStatus.ConnectFailure)
									{
										tcs.TrySetException(new CloudConnectFailureException(ex));
									}
									else if (ex.Status == WebExceptionStatus.NameResolutionFailure)
									{
										tcs.TrySetException(new CloudNoNetworkConnnectionException(ex));
									}
									else
									{
										tcs.TrySetException(task.Exception.InnerException);
									}
								}
								else
								{
									var ioex = task.Exception.InnerException as IOException;
									if (ioex != null)
									{
										tcs.TrySetException(new CloudConnectionClosedException(ioex));
									}
									else
									{
										tcs.TrySetException(task.Exception.InnerException);
									}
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
		/// Same media PUT as the streaming overload, but it sends a ready Stream with an explicit
		/// content type and does no error mapping of its own.
		/// </summary>
		public static Task<File> Upload(String fileId, System.IO.Stream stream, String contentType, OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(UploadURL + fileId + "?uploadType=media").ContinueWithTCS(tcs, req =>
				{
					req.Method = "PUT";
					req.ContentType = contentType;

					req.SetBody(stream).ContinueWithTCS(tcs, () =>
					{
						req.GetJsonResponse<File>(FileSerializer).CompleteWithTCS(tcs);
					});
				});
			});
		}

		/// <summary>
		/// Deletes a file. The success response is disposed because nothing is read from it. HTTP
		/// 404 becomes CloudFileNotFoundException and 503 becomes CloudServiceUnavailableException.
		/// DNS and connect failures are mapped only when the server gave no response.
		/// </summary>
		public static Task Delete(String fileId, OAuth2Service oauth)
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(URL + '/' + fileId).ContinueWithTCS(tcs, req =>
				{
					req.Method = "DELETE";

					req.GetResponseAsync().ContinueWithTCSTask(tcs, task =>
					{
						switch (task.Status)
						{
							case TaskStatus.RanToCompletion:
								
								task.Result.Dispose();
								tcs.TrySetResult();
								break;

							case TaskStatus.Faulted:

								var ex = task.Exception.InnerException as WebException;
								if (ex != null)
								{
									var resp = ex.Response as HttpWebResponse;
									if (resp != null)
									{
										switch (resp.StatusCode)
										{
											case HttpStatusCode.NotFound:
												resp.Dispose();
												tcs.TrySetException(new CloudFileNotFoundException(fileId, ex));
												break;

											case HttpStatusCode.ServiceUnavailable:
												resp.Dispose();
												tcs.TrySetException(new CloudServiceUnavailableException(ex));
												break;

											default:
												tcs.TrySetException(task.Exception.InnerExceptions);
												break;
										}
									}
									else
									{
										if (ex.Status == WebExceptionStatus.NameResolutionFailure)
										{
											tcs.TrySetException(new CloudNoNetworkConnnectionException(ex));
										}
										else if (ex.Status == WebExceptionStatus.ConnectFailure)
										{
											tcs.TrySetException(new CloudConnectFailureException(ex));
										}
										else
										{
											tcs.TrySetException(task.Exception.InnerExceptions);
										}
									}
								}
								else
								{
									tcs.TrySetException(task.Exception.InnerExceptions);
								}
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
		/// Renames by PUTting a body that holds only the title, escaped as in Create. Errors are
		/// mapped in two stages: writing the body maps 503 and network failures, and reading the
		/// reply maps 404 to CloudFileNotFoundException.
		/// </summary>
		public static Task<File> Rename(String fileId, String newTitle, OAuth2Service oauth)
		{
			var json = new StringBuilder(@"{""title"":""").Append(newTitle.Replace(@"\", @"\\").Replace("\"", "\\\"")).Append('"').Append('}');

			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(URL + '/' + fileId).ContinueWithTCS(tcs, req =>
				{
					req.Method = "PUT";
					req.ContentType = "application/json";

					req.SetStringBody(json.ToString()).ContinueWith(task =>
					{
						switch (task.Status)
						{
							case TaskStatus.RanToCompletion:

								// This nested continuation handles the response stage, which is
								// where a missing fileId shows up as 404.
								req.GetJsonResponse<File>(FileSerializer).ContinueWith(task1 =>
								{
									switch (task1.Status)
									{
										case TaskStatus.RanToCompletion:

											tcs.TrySetResult(task1.Result);
											break;

										case TaskStatus.Faulted:

											var ex = task1.Exception.InnerException as WebException;
											if (ex != null)
											{
												var resp = ex.Response as HttpWebResponse;
												if (resp != null)
												{
													if (resp.StatusCode == HttpStatusCode.NotFound)
													{
														resp.Dispose();
														tcs.TrySetException(new CloudFileNotFoundException(fileId, ex));
													}
													else
													{
														tcs.TrySetException(task1.Exception.InnerException);
													}
												}
												else
												{
													tcs.TrySetException(task1.Exception.InnerException);
												}
											}
											else
											{
												tcs.TrySetException(task1.Exception.InnerException);
											}
											break;

										case TaskStatus.Canceled:

											tcs.TrySetCanceled();
											break;
									}
								}, TaskContinuationOptions.ExecuteSynchronously);
								break;

							case TaskStatus.Faulted:

								// The body-write stage has a separate mapping, so a 404 here is
								// forwarded unchanged rather than reported as a missing file.
								var ex1 = task.Exception.InnerException as WebException;
								if (ex1 != null)
								{
									var resp = ex1.Response as HttpWebResponse;
									if (resp != null)
									{
										if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
										{
											resp.Dispose();
											tcs.TrySetException(new CloudServiceUnavailableException(ex1));
										}
										else
										{
											tcs.TrySetException(task.Exception.InnerExceptions);
										}
									}
									else
									{
										if (ex1.Status == WebExceptionStatus.ConnectFailure)
										{
											tcs.TrySetException(new CloudConnectFailureException(ex1));
										}
										else if (ex1.Status == WebExceptionStatus.NameResolutionFailure)
										{
											tcs.TrySetException(new CloudNoNetworkConnnectionException(ex1));
										}
										else
										{
											tcs.TrySetException(task.Exception.InnerExceptions);
										}
									}
								}
								else
								{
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
		/// Adds dstFolderId to the file's parents by POSTing {"id":...} to its parents collection
		/// and returns the updated File. No error mapping is done here.
		/// </summary>
		public static Task<File> AddParents(String fileId, String dstFolderId, OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(URL + '/' + fileId + "/parents").ContinueWithTCS(tcs, req =>
				{
					req.Method = "POST";
					req.ContentType = "application/json";

					var json = new StringBuilder(@"{""id"":""").Append(dstFolderId).Append('"').Append('}');

					req.SetStringBody(json.ToString()).ContinueWithTCS(tcs, () =>
					{
						req.GetJsonResponse<File>(FileSerializer).CompleteWithTCS(tcs);
					});
				});
			});
		}

		/// <summary>
		/// Removes one parent link with a DELETE on parents/srcFolderId. The response is disposed
		/// unread, and no status codes are mapped.
		/// </summary>
		public static Task RemoveParents(String fileId, String srcFolderId, OAuth2Service oauth)
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(URL + '/' + fileId + "/parents/" + srcFolderId).ContinueWithTCS(tcs, req =>
				{
					req.Method = "DELETE";

					req.GetResponseAsync().ContinueWithTCS(tcs, resp =>
					{
						resp.Dispose();
						tcs.SetResult();
					});
				});
			});
		}

		/// <summary>
		/// Sends the destination folder id as the "destination" member of a JSON body with the COPY
		/// verb, and parses the reply as a File.
		/// </summary>
		public static Task<File> Copy(String fileId, String destinationFolderId, OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(URL + '/' + fileId).ContinueWithTCS(tcs, req =>
				{
					req.Method = "COPY";
					req.ContentType = "application/json";

					var json = new StringBuilder(@"{""destination"":""").Append(destinationFolderId).Append('"').Append('}');

					req.SetStringBody(json.ToString()).ContinueWithTCS(tcs, () =>
					{
						req.GetJsonResponse<File>(FileSerializer).CompleteWithTCS(tcs);
					});
				});
			});
		}

		/// <summary>
		/// Grants link-based read access, then returns a link built from fileId alone. The File
		/// from ShareWithReadLink is ignored; only its success matters.
		/// </summary>
		public static Task<Uri> ShareReadLink(String fileId, OAuth2Service oauth)
		{
			return Task<Uri>.Factory.StartNewTCS(tcs =>
			{
				ShareWithReadLink(fileId, oauth).ContinueWithTCS(tcs, file =>
				{
					tcs.SetResult(new Uri(SharedReadURL + fileId));
				});
			});
		}

		/// <summary>
		/// POSTs a reader permission for anyone holding the link to the file's permissions
		/// collection. withLink is sent as the string "True". Body-write errors map 503 and network
		/// failures as in Rename.
		/// </summary>
		private static Task<File> ShareWithReadLink(String fileId, OAuth2Service oauth)
		{
			return Task<File>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(URL + '/' + fileId + "/permissions").ContinueWithTCS(tcs, req =>
				{
					req.Method = "POST";
					req.ContentType = "application/json";

					var json = "{\"role\":\"reader\",\"type\":\"anyone\",\"withLink\":\"True\"}";

					req.SetStringBody(json).ContinueWith(task =>
					{
						switch (task.Status)
						{
							case TaskStatus.RanToCompletion:

								req.GetJsonResponse<File>(FileSerializer).CompleteWithTCS(tcs);
								break;

							case TaskStatus.Faulted:

								var ex = task.Exception.InnerException as WebException;
								if (ex != null)
								{
									var resp = ex.Response as HttpWebResponse;
									if (resp != null)
									{
										if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
										{
											resp.Dispose();
											tcs.TrySetException(new CloudServiceUnavailableException(ex));
										}
										else
										{
											tcs.TrySetException(task.Exception.InnerExceptions);
										}
									}
									else
									{
										if (ex.Status == WebExceptionStatus.ConnectFailure)
										{
											tcs.TrySetException(new CloudConnectFailureException(ex));
										}
										else if (ex.Status == WebExceptionStatus.NameResolutionFailure)
										{
											tcs.TrySetException(new CloudNoNetworkConnnectionException(ex));
										}
										else
										{
											tcs.TrySetException(task.Exception.InnerExceptions);
										}
									}
								}
								else
								{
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
		/// Reads the account's about resource. HTTP 503 and network failures are mapped, and
		/// everything else is forwarded.
		/// </summary>
		public static Task<About> GetAbout(OAuth2Service oauth)
		{
			return Task<About>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(AboutURL).ContinueWithTCS(tcs, req =>
				{
					req.GetJsonResponse<About>(AboutSerializer).ContinueWith(task =>
					{
						switch (task.Status)
						{
							case TaskStatus.RanToCompletion:

								tcs.TrySetResult(task.Result);
								break;

							case TaskStatus.Faulted:

								var ex = task.Exception.InnerException as WebException;
								if (ex != null)
								{
									var resp = ex.Response as HttpWebResponse;
									if (resp != null)
									{
										if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
										{
											resp.Dispose();
											tcs.TrySetException(new CloudServiceUnavailableException(ex));
										}
										else
										{
											tcs.TrySetException(task.Exception.InnerExceptions);
										}
									}
									else
									{
										if (ex.Status == WebExceptionStatus.ConnectFailure)
										{
											tcs.TrySetException(new CloudConnectFailureException(ex));
										}
										else if (ex.Status == WebExceptionStatus.NameResolutionFailure)
										{
											tcs.TrySetException(new CloudNoNetworkConnnectionException(ex));
										}
										else
										{
											tcs.TrySetException(task.Exception.InnerExceptions);
										}
									}
								}
								else
								{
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
		/// Reads the signed-in user's profile from the OAuth2 userinfo endpoint; only DNS and
		/// connect failures are mapped.
		/// </summary>
		public static Task<User> GetUser(OAuth2Service oauth)
		{
			return Task<User>.Factory.StartNewTCS(tcs =>
			{
				oauth.CreateHttp(UserInfoURL).ContinueWithTCS(tcs, req =>
				{
					req.GetJsonResponse<User>(UserSerializer).ContinueWith(task =>
					{
						switch (task.Status)
						{
							case TaskStatus.RanToCompletion:

								tcs.TrySetResult(task.Result);
								break;

							case TaskStatus.Faulted:

								var ex = task.Exception.InnerException as WebException;
								if (ex != null)
								{
									if (ex.Status == WebExceptionStatus.NameResolutionFailure)
									{
										tcs.TrySetException(new CloudNoNetworkConnnectionException(ex));
									}
									else if (ex.Status == WebExceptionStatus.ConnectFailure)
									{
										tcs.TrySetException(new CloudConnectFailureException(ex));
									}
									else
									{
										tcs.TrySetException(task.Exception.InnerExceptions);
									}
								}
								else
								{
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
		/// Makes a network call only when parentId is null and then returns the user's email; for
		/// any non-null parentId the result is null straight away.
		/// </summary>
		public static Task<String> GetUserEmail(String parentId, OAuth2Service oauth)
		{
			return Task<String>.Factory.StartNewTCS(tcs =>
			{
				if (parentId == null)
				{
					GetUser(oauth).ContinueWithTCS(tcs, userInfo =>
					{
						tcs.SetResult(userInfo.email);
					});
				}
				else
				{
					tcs.SetResult(null);
				}
			});
		}
	}
}
