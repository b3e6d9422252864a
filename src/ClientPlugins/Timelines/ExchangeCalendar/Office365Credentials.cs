/*
 * Holds an Office 365 access token, its UTC expiry, the account email and a serialized token
 * cache, filled by the constructor, by a Microsoft Identity Client authentication result, or by
 * values stored on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class Office365Credentials
	{
		internal DateTimeOffset ValidUntilUtc { get; private set; }
		internal string AccessToken { get; private set; }
		internal string Email { get; private set; }
		internal byte[] SerializedTokenCache { get; private set; }
		internal string SerializedTokenCacheFormat { get; private set; }

		public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
		{
			this.ValidUntilUtc = validUntilUtc;
			this.AccessToken = accessToken;
			this.SerializedTokenCache = serializedTokenCache;
			this.Email = email;
		}

		public Office365Credentials()
		{
		}

		public void SetGlobalCredentials(Microsoft.Identity.Client.AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
		{
			// The offset is converted to zero, so the same instant is stored in UTC form.
			ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
			AccessToken = authResult.AccessToken;
			SerializedTokenCache = serializedTokenCache;
			SerializedTokenCacheFormat = serializedTokenCacheFormat;
			Email = authResult.Account.Username;
		}

		public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
		{
			try
			{
				ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
			}
			catch (FormatException)
			{
				// A text that cannot be parsed falls back to the earliest representable time,
				// which lies before any real expiry.
				ValidUntilUtc = DateTimeOffset.MinValue;
			}

			AccessToken = timeline.AccessToken;
			// Each stored element is cast to byte to build a new array.
			SerializedTokenCache = timeline.SerializedTokenCache.Select(x => (byte) x).ToArray();
			SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
		}
	}
}
