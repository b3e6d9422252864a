namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Translation keys of the wizard page.
    /// </summary>
    public static class ExchangeCalendarTranslations
    {
        /// <summary>
        /// Each value is a lookup key, not shown text, so changing a value changes which
        /// translation is found.
        /// </summary>
        public const string AddExchangeCalendarTimelineWizardTitle = "ExchangeCalendar.Wizard.Title";
        public const string ExchangeCalendarTimelineDefaultTitle = "ExchangeCalendar.Timeline.DefaultTitle";
        public const string EditConfigurationsSourceDisplayName = "ExchangeCalendar.Source.DisplayName";
        public const string EditImpersonationCalendarsTitle = "ExchangeCalendar.Calendars.Title";
        public const string NoCalendarsSelected = "ExchangeCalendar.Calendars.NoneSelected";
    }
}
