namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Resource strings: the Graph scopes asked for at sign-in.
    /// </summary>
    public static class Office365Calendar_ResX
    {
        public const string Scopes_Many_User_Calendar_Read = "https://graph.microsoft.com/Calendars.Read";
        public const string Scopes_OfflineAccess = "offline_access";
        public const string Scopes_Profile = "profile";
        public const string Scopes_User_Read = "https://graph.microsoft.com/User.Read";
    }
}
