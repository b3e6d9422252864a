/*
 * Gets calendar tokens through MSAL and passes each result, along with the serialized token cache,
 * to the shared Office365Credentials. RefreshTokenSilentlyAsync replays the saved cache bytes into
 * a new client and tries a silent token for the first cached account. If MSAL demands interaction,
 * or the caller asks for it, AuthenticateAsync runs an interactive sign-in instead. The
 * after-access hook copies the cache whenever MSAL changes it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {

        // The Client ID is used by the application to uniquely identify itself to the v2.0 authentication endpoint.
        public const string ClientId = "<client-id>";
        public const string ReplyUri = "http://localhost";

        public static string[] GraphScopes = { Office365Calendar_ResX.Scopes_Many_User_Calendar_Read, Office365Calendar_ResX.Scopes_OfflineAccess, Office365Calendar_ResX.Scopes_Profile, Office365Calendar_ResX.Scopes_User_Read };
    }

    public class Office365Authentication
    {
        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Holds the working copy of the cache bytes. The after-access hook writes it and the
        /// before-access hook reads it, and the state is shared across calls.
        /// </summary>
        private byte[] _serializedTokenCache;
        private const string TokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            // The interactive client registers no before-access hook, so it starts with an empty
            // cache.
            var pca = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId).WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, true).WithRedirectUri(AuthenticationConstants.ReplyUri).Build();
            pca.UserTokenCache.SetAfterAccess(OnTokenCacheAfterAccess);
            var result = await pca.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);
            _globalCredentials.SetGlobalCredentials(result, _serializedTokenCache, TokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // Loaded first so that, if no hook replaces it, these same bytes go back to
                // SetGlobalCredentials.
                _serializedTokenCache = _globalCredentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                var pca = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId).WithRedirectUri(AuthenticationConstants.ReplyUri).Build();
                pca.UserTokenCache.SetBeforeAccess(OnTokenCacheBeforeAccess);
                var accounts = await pca.GetAccountsAsync().ConfigureAwait(false);
                pca.UserTokenCache.SetAfterAccess(OnTokenCacheAfterAccess);
                // With an empty cache, FirstOrDefault gives null and MSAL throws
                // MsalUiRequiredException, which the catch below turns into an interactive
                // sign-in.
                var result = await pca.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();

                _globalCredentials.SetGlobalCredentials(result, _serializedTokenCache, TokenCacheFormat);
            }
            catch (MsalUiRequiredException x)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception x)
            {
                // Other failures are only logged, so the caller sees no exception.
                ApplicationLog.WriteError(x);
            }
        }


        private void OnTokenCacheBeforeAccess(TokenCacheNotificationArgs args)
        {
            if (_serializedTokenCache != null)
            {
                try
                {
                    // The true argument clears the cache before loading the bytes.
                    args.TokenCache.DeserializeMsalV3(_serializedTokenCache, true);
                }
                catch (Exception x)
                {
                    ApplicationLog.WriteError(x);
                    try
                    {
                        // If the bytes fail as MsalV3, they are tried in the older AdalV3 format,
                        // and a second failure is only logged.
                        args.TokenCache.DeserializeAdalV3(_serializedTokenCache);
                    }
                    catch (Exception x2)
                    {
                        ApplicationLog.WriteError(x2);

                    }
                }
            }
        }

        private void OnTokenCacheAfterAccess(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                _serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
