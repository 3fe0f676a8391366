using System;
using System.Threading.Tasks;

using WZSecString = SecureStringOperations.WZSecString;

namespace CloudStorageService.OAuth2
{
	/// <summary>
	/// The token side of the sign-in: the code exchange and the kept tokens.
	/// </summary>
	public abstract partial class OAuth2BaseService
	{
		/// <summary>
		/// Exchanges the code at the token URL; callback is the redirect URI the code was issued for.
		/// </summary>
		protected void CompleteLogin(TaskCompletionSource<VoidTaskResult> tcs, WZSecString code, string callback)
		{
			KeepToken(OAuth2API.GetAuthenticateToken(_config.tokenURL, _config.clientId, _config.secret, code.ToString(), callback), tcs);
		}

		/// <summary>
		/// The access token and its expiry stay in the service; the refresh token goes to the handler.
		/// </summary>
		protected void KeepToken(Task<OAuth2Token> tokenTask, TaskCompletionSource<VoidTaskResult> tcs)
		{
			tokenTask.ContinueWithTCS(tcs, token =>
			{
				_accessToken = token.accessToken;
				_accessTokenExpires = DateTime.UtcNow.AddSeconds(token.expiresIn);
				SecureRefreshToken = token.refreshToken;
				tcs.SetResult();
			});
		}

		protected DateTime _accessTokenExpires;
	}
}
