/*
 * Fetches calendar items in a date range from an Exchange Web Services endpoint over SOAP. The
 * public method builds an HTTPS client with basic credentials and a calendar view. The private
 * overload then sends one FindItem request against the calendar folder and unwraps the first
 * response message into calendar items.
 */
using Exchange365WS;
using System.Collections.Generic;
using System;
using System.ServiceModel;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{   public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // The EXCHANGE_EWS_URL environment variable overrides the endpoint; when it is unset
            // the built-in address is used, and a malformed value makes the Uri constructor throw.
            var urlAddress = new Uri(Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx");

            var binding = new BasicHttpBinding();
            // Transport mode sends the basic username and password over TLS, so the address must
            // use https.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

            var endPointAddress = new EndpointAddress(urlAddress);
            var exchangeService = new ExchangeServicePortTypeClient(binding, endPointAddress);
            exchangeService.ClientCredentials.UserName.UserName = username;
            exchangeService.ClientCredentials.UserName.Password = password;

            var calendarView = new CalendarViewType() { StartDate = from, EndDate = to };
            // Caps the view at 1000 items; without the Specified flag the serializer leaves the
            // cap out of the request.
            calendarView.MaxEntriesReturned = 1000;
            calendarView.MaxEntriesReturnedSpecified = true;
            return GetCalendarItems(exchangeService, calendarView);
        }

        static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient exchangeService, CalendarViewType calendarView)
        {
            var request = new FindItemType
            {
                Item = calendarView,
                ParentFolderIds = new[]
                {
                    new DistinguishedFolderIdType
                    {
                        Id = DistinguishedFolderIdNameType.calendar,
                    }
                },
                ItemShape = new ItemResponseShapeType() { BaseShape = DefaultShapeNamesType.AllProperties },
                Traversal = ItemQueryTraversalType.Shallow
                
            };

            var response = exchangeService.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Default, null, request));
            // Only the first response message is checked because a single folder is queried; a
            // non-success class becomes an exception carrying its code and text.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
                throw new Exception(string.Format("Error ({0}) was returned while finding items: {1}", response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, response.FindItemResponse1.ResponseMessages.Items[0].MessageText));

            var array = (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
            // When nothing falls in the range, Items is null, so an empty array is returned
            // instead.
            if (array.Items == null) return new CalendarItemType[] { };

            // Cast is lazy, so a non-calendar item only throws once the caller enumerates the
            // result.
            return array.Items.Cast<CalendarItemType>();
        }
    }
}
