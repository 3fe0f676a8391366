using System;
using System.Net;
using System.Threading.Tasks;

using WZSecString = SecureStringOperations.WZSecString;

namespace CloudStorageService.OAuth2
{
	/// <summary>
	/// The OAuth 2 client of a service: signs in with the code flow, keeps the tokens fresh and
	/// signs each request with the access token.
	/// </summary>
	public class OAuth2Service : OAuth2BaseService
	{
		public OAuth2Service(IAuthHandler authHandler, OAuth2Config config)
			: base(authHandler, config)
		{
		}

		/// <summary>
		/// A refresh token kept by the handler signs in without the window; without one, or when
		/// it is refused, the window is shown.
		/// </summary>
		public virtual Task Login()
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				var refreshToken = GetKeptRefreshToken();
				if (refreshToken == null)
				{
					ShowAuth(tcs);
					return;
				}
				RefreshAccessToken(refreshToken).ContinueWithTCSTask(tcs, task =>
				{
					if (task.IsFaulted && task.Exception.InnerException is CloudUnauthorizedAccessException)
						ShowAuth(tcs);
					else
						task.TransferToTCS(tcs);
				});
			});
		}

		/// <summary>
		/// Revokes the refresh token, then forgets the tokens, the handler's included.
		/// </summary>
		public virtual Task Logout()
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				var refreshToken = GetKeptRefreshToken();
				var revoke = refreshToken == null ? Task.Factory.CompletedTask() : RevokeRefreshToken(_config.clientId, _config.secret, refreshToken);
				revoke.ContinueWithTCSTask(tcs, task =>
				{
					_accessToken = null;
					_accessTokenExpires = DateTime.MinValue;
					SecureRefreshToken = null;
					RefreshToken = null;
					task.TransferToTCS(tcs);
				});
			});
		}

		public Task<HttpWebRequest> CreateHttp(string url)
		{
			return CreateHttp(new Uri(url));
		}

		/// <summary>
		/// An expired access token is refreshed before the request is built.
		/// </summary>
		public Task<HttpWebRequest> CreateHttp(Uri url)
		{
			return Task<HttpWebRequest>.Factory.StartNewTCS(tcs =>
			{
				if (_accessToken != null && DateTime.UtcNow < _accessTokenExpires)
				{
					tcs.SetResult(OAuth2API.CreateHttp(url, _accessToken));
					return;
				}
				var refreshToken = GetKeptRefreshToken();
				if (refreshToken == null)
					throw new CloudUnauthorizedAccessException("Not signed in");
				RefreshAccessToken(refreshToken).ContinueWithTCS(tcs, () =>
				{
					tcs.SetResult(OAuth2API.CreateHttp(url, _accessToken));
				});
			});
		}

		protected override Uri GetAuthenticateRequestURL(string authURL, string clientId, string scope, string callbackURL)
		{
			return OAuth2API.GetAuthenticateRequestURL(authURL, clientId, scope, "code", callbackURL, GetExtraAuthParam());
		}

		protected override void CompleteLoginURLMode(TaskCompletionSource<VoidTaskResult> tcs, Uri url, string callback)
		{
			CompleteLogin(tcs, WZSecString.ToWZSecString(OAuth2API.ParseAuthenticateRedirectURL(url)), callback);
		}

		private Task RefreshAccessToken(WZSecString refreshToken)
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				KeepToken(OAuth2API.RefreshAuthenticateToken(_config.tokenURL, _config.clientId, _config.secret, refreshToken), tcs);
			});
		}

		/// <summary>
		/// The handler's secure refresh token, else its plain one; null when it keeps neither.
		/// </summary>
		private WZSecString GetKeptRefreshToken()
		{
			var refreshToken = SecureRefreshToken;
			if ((refreshToken == null || refreshToken.IsEmpty) && !string.IsNullOrEmpty(RefreshToken))
				refreshToken = WZSecString.ToWZSecString(RefreshToken);
			return refreshToken == null || refreshToken.IsEmpty ? null : refreshToken;
		}
	}
}
