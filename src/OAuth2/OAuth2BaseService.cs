/*
 * Chooses and runs a browser-based OAuth2 sign-in, then hands the redirect result to subclass code
 * that finishes the login. ShowAuth sets whether embedded or external attempts come first, based
 * on the config. Each attempt checks the modes the auth handler reports and whether an out-of-band
 * URL is configured. The chosen mode starts a web authentication and routes its result or failure
 * into the caller's TaskCompletionSource. Subclasses build the request URL and complete the code
 * exchange, while the refresh token properties forward to the auth handler by default.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using WZSecString = SecureStringOperations.WZSecString;

namespace CloudStorageService.OAuth2
{
	public abstract partial class OAuth2BaseService
	{
		// ────────────────────────────────────────────────────────────────
		//  constructor
		// ────────────────────────────────────────────────────────────────
		public OAuth2BaseService(IAuthHandler authHandler, OAuth2Config config)
		{
			_authHandler = authHandler;
			_config = config;
		}

		// ────────────────────────────────────────────────────────────────
		//  initiators
		// ────────────────────────────────────────────────────────────────
		protected void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs)
		{
			// With external preferred, the external flow is tried first and the embedded one is
			// the fallback; otherwise the order is reversed. Each attempt returns true only after
			// it has started a flow.
			if (_config.external)
			{
				if (ShowAuthTryExternal(tcs) || ShowAuthTryEmbed(tcs))
					return;
			}
			else if (ShowAuthTryEmbed(tcs) || ShowAuthTryExternal(tcs))
				return;

			// This is reached when no mode combination fits. The exception is thrown synchronously
			// and tcs is left uncompleted.
			throw new NotSupportedException();
		}

		private bool ShowAuthTryEmbed(TaskCompletionSource<VoidTaskResult> tcs)
		{
			var mode = _authHandler.SupportedWebAuthenticationMode;
			// With an oobURL set, title mode wins; failing that, both EmbedURL and LocalCallback
			// are needed. For example, EmbedURL alone with oobURL set returns false. Without
			// oobURL, the EmbedURL flag is enough.
			if (_config.oobURL != null)
			{
				if ((mode & WebAuthenticationMode.EmbedTitle) != 0)
				{
					ShowAuthEmbedTitleMode(tcs);
					return true;
				}
				if ((mode & (WebAuthenticationMode.EmbedURL | WebAuthenticationMode.LocalCallback)) == (WebAuthenticationMode.EmbedURL | WebAuthenticationMode.LocalCallback))
				{
					ShowAuthEmbedLocalCallbackMode(tcs);
					return true;
				}
			}
			else if ((mode & WebAuthenticationMode.EmbedURL) != 0)
			{
				ShowAuthEmbedURLMode(tcs);
				return true;
			}
			return false;
		}

		private bool ShowAuthTryExternal(TaskCompletionSource<VoidTaskResult> tcs)
		{
			var mode = _authHandler.SupportedWebAuthenticationMode;
			// Both flags must be present together with oobURL. For example, External without
			// LocalCallback returns false.
			if (_config.oobURL != null && (mode & (WebAuthenticationMode.External | WebAuthenticationMode.LocalCallback)) == (WebAuthenticationMode.External | WebAuthenticationMode.LocalCallback))
			{
				ShowAuthExternalLocalCallbackMode(tcs);
				return true;
			}
			return false;
		}

		// ────────────────────────────────────────────────────────────────
		//  supported login mode
		// ────────────────────────────────────────────────────────────────
		protected virtual void ShowAuthEmbedURLMode(TaskCompletionSource<VoidTaskResult> tcs)
		{
			var uri = GetAuthenticateRequestURL(_config.authURL, _config.clientId, _config.scope, _config.callbackURL);
			_authHandler.WebAuthenticate(
			  uri,
			  new Uri(_config.callbackURL),
			  _config.width, _config.height,
			  WebAuthenticationMode.EmbedURL
			).ContinueWithTCS(tcs, authData =>
			{
				// authData is the URL the embedded view stopped at, and the subclass reads it
				// against the configured callback.
				CompleteLoginURLMode(tcs, new Uri(authData), _config.callbackURL);
			});
		}

		private void ShowAuthEmbedTitleMode(TaskCompletionSource<VoidTaskResult> tcs)
		{
			// The request uses the OOB redirect, so the code arrives in the page title that the
			// view watches at oobURL.
			var uri = GetAuthenticateRequestURL(_config.authURL, _config.clientId, _config.scope, OAuth2Config.OOB);
			_authHandler.WebAuthenticate(
			  uri,
			  new Uri(_config.oobURL),
			  _config.width, _config.height,
			  WebAuthenticationMode.EmbedTitle
			).ContinueWithTCS(tcs, authData =>
			{
				CompleteLoginTitleMode(tcs, authData);
			});
		}

		private void ShowAuthEmbedLocalCallbackMode(TaskCompletionSource<VoidTaskResult> tcs)
		{
			Uri replacedURL = null;
			var cts = new CancellationTokenSource();
			var uriCallback = new Uri(_config.callbackURL);
			// The request and the later completion use replacedURL, taken from the server, instead
			// of callbackURL, so the redirect matches the server's address.
			_authHandler.RunLocalCallbackServer(uriCallback, cts.Token, out replacedURL, _config.localPort);
			var uri = GetAuthenticateRequestURL(_config.authURL, _config.clientId, _config.scope, replacedURL.AbsoluteUri);
			_authHandler.WebAuthenticate(
			  uri,
			  uriCallback,
			  _config.width, _config.height,
			  WebAuthenticationMode.EmbedURL
			).ContinueWithTCSTask(tcs, task =>
			{
				// Cancelling stops the local callback server whether the view succeeded or not.
				cts.Cancel();
				if (task.Status == TaskStatus.RanToCompletion)
					CompleteLoginURLMode(tcs, new Uri(task.Result), replacedURL.AbsoluteUri);
				else
					task.TransferToTCS(tcs);
			});
		}

		private void ShowAuthExternalLocalCallbackMode(TaskCompletionSource<VoidTaskResult> tcs)
		{
			Uri replacedURL = null;
			var cts = new CancellationTokenSource();
			var uriCallback = new Uri(_config.callbackURL);
			var callbackServerTask = _authHandler.RunLocalCallbackServer(uriCallback, cts.Token, out replacedURL, _config.localPort);
			var uri = GetAuthenticateRequestURL(_config.authURL, _config.clientId, _config.scope, replacedURL.AbsoluteUri);
			var browserTask = _authHandler.WebAuthenticate(
			  uri,
			  uriCallback,
			  _config.width, _config.height,
			  WebAuthenticationMode.External,
			  cts.Token
			);
			// Whichever task ends first decides the outcome, either the local server receiving the
			// redirect or the browser. The shared token then cancels the other one, and a faulted
			// or cancelled task passes its state to tcs.
			Task.Factory.ContinueWhenAnyTCSTask(new[] { callbackServerTask, browserTask }, tcs, task =>
			{
				cts.Cancel();
				if (task.Status == TaskStatus.RanToCompletion)
					CompleteLoginURLMode(tcs, new Uri(task.Result), replacedURL.AbsoluteUri);
				else
					task.TransferToTCS(tcs);
			});
		}

		// ────────────────────────────────────────────────────────────────
		//  login/logout
		// ────────────────────────────────────────────────────────────────
		protected abstract void CompleteLoginURLMode(TaskCompletionSource<VoidTaskResult> tcs, Uri url, string callback);

		private void CompleteLoginTitleMode(TaskCompletionSource<VoidTaskResult> tcs, string title)
		{
			var code = OAuth2API.ParseAuthenticateRedirectTitle(title);
			// The code is redeemed with OOB as its redirect, matching the request built in title
			// mode.
			CompleteLogin(tcs, WZSecString.ToWZSecString(code), OAuth2Config.OOB);
		}

		protected virtual Task RevokeRefreshToken(string clientId, WZSecString secret, WZSecString refreshToken)
		{
			// By default nothing is revoked and an already completed task is returned; overrides
			// can call the provider.
			return Task.Factory.CompletedTask();
		}

		// ────────────────────────────────────────────────────────────────
		//  OAuth2 endpoint related
		// ────────────────────────────────────────────────────────────────
		protected abstract Uri GetAuthenticateRequestURL(string authURL, string clientId, string scope, string callbackURL);
		/// <summary>
		/// Adds no extra query text by default.
		/// </summary>
		protected virtual string GetExtraAuthParam() => string.Empty;

		protected virtual string RefreshToken
		{
			set => _authHandler.RefreshToken = value;
			get => _authHandler.RefreshToken;
		}
		protected virtual WZSecString SecureRefreshToken
		{
			set => _authHandler.SecureRefreshToken = value;
			get => _authHandler.SecureRefreshToken;
		}

		// ────────────────────────────────────────────────────────────────
		//  members
		// ────────────────────────────────────────────────────────────────
		protected readonly IAuthHandler _authHandler;
		protected readonly OAuth2Config _config;
		protected WZSecString _accessToken;
	}

	[System.Runtime.Serialization.DataContract]
	class Error
	{
		/// <summary>
		/// These names map the error and error_description fields of an OAuth2 error response.
		/// </summary>
		[System.Runtime.Serialization.DataMember(Name = "error")]
		public string code;

		[System.Runtime.Serialization.DataMember(Name = "error_description")]
		public string message;
	}
}
