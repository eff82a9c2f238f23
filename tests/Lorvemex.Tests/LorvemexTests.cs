/*
 * Runs the Lorvemex supplier adapter end to end through its IHotel interface: search, price, book,
 * pre-cancel and cancel, against a local supplier server. The static constructor runs once before
 * any test. It points the AppDomain at a temporary app.config and starts the server on a free
 * loopback port. It then aims Lorvemex.HotelActionURL at that server. Price is always called after
 * a Search with the same request, and booking codes come from Price, so most tests chain Search,
 * Price and Book. Tests share that config file and server, so they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Core;
using HotelBookingEngine;
using HotelSources;
using LorvemexServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each job through Lorvemex as IHotel, against the stand-in supplier on a free loopback port, with appSettings
    /// given as the start program's App.config gives them.
    /// </summary>
    public class LorvemexTests
    {
        /// <summary>
        /// A Guid in the folder name keeps runs apart, so audit files and config from one run never
        /// mix with another's.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "lorvemex-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Forty days ahead keeps every stay in the future. It also keeps today before the
        /// free-cancellation deadlines the tests expect, such as Start minus 9 days.
        /// </summary>
        private static readonly DateTime Start = DateTime.Today.AddDays(40);

        static LorvemexTests()
        {
            Directory.CreateDirectory(Folder);
            // APP_CONFIG_FILE takes effect only if set before ConfigurationManager first loads
            // configuration, so it comes before anything reads appSettings.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(Folder, "app.config"));
            WriteSettings("1");
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // the supplier server can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            SupplierServer server = new SupplierServer("http://127.0.0.1:" + port + "/", Path.Combine(AppContext.BaseDirectory, "inventory.xml"));
            server.Start();
            // Run blocks serving requests, so it gets its own thread. IsBackground lets the test
            // process exit without stopping it.
            new Thread(server.Run) { IsBackground = true }.Start();
            Lorvemex.HotelActionURL = "http://127.0.0.1:" + port + "/NewAvailabilityServlet/";
        }

        private static void WriteSettings(string isBookingLive)
        {
            // Rewrites the whole file each time; only IsBookingLive varies, AuditPath always
            // points inside the temporary folder.
            File.WriteAllText(Path.Combine(Folder, "app.config"), "<configuration><appSettings>"
                + "<add key='IsBookingLive' value='" + isBookingLive + "'/>"
                + "<add key='AuditPath' value='" + Path.Combine(Folder, "audit") + "'/>"
                + "<add key='HotelStaticData' value='HotelStaticData.xml'/></appSettings></configuration>");
            // Without this refresh, ConfigurationManager would keep serving the cached appSettings
            // and the new IsBookingLive value would be ignored.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// "ABR" is the supplier code the tests expect Lorvemex to find credentials under; passing
        /// another code, as "XYZ" does below, leaves it none.
        /// </summary>
        private static List<AgentSupplierMapping> Mapping(string supplierCode = "ABR")
        {
            return new List<AgentSupplierMapping> { new AgentSupplierMapping { SupplierCode = supplierCode, UserName = "u", Password = "p", Context = "c" } };
        }

        /// <summary>Two rooms: two adults, and two adults with a child of 8, for three nights.</summary>
        private static HotelSearchRQ SearchRQ(string traceId, string cityCode)
        {
            return new HotelSearchRQ
            {
                EchoToken = "SEARCH",
                TraceId = traceId + Guid.NewGuid().ToString("N"),
                Request = new Request
                {
                    HotelCity = new HotelCity { LorvemexCode = cityCode, CountryCode = "GB", CityName = "London" },
                    StayDateRange = new StayDateRange { Start = Start, End = Start.AddDays(3) },
                    Rooms = new[]
                    {
                        new RoomStayCandidatesType { GuestCounts = new List<GuestCountType> { new GuestCountType { PaxCode = "10", Count = 2 } } },
                        new RoomStayCandidatesType { GuestCounts = new List<GuestCountType>
                        {
                            new GuestCountType { PaxCode = "10", Count = 2 },
                            new GuestCountType { PaxCode = "8", Count = 1, Age = "8" }
                        } }
                    }
                },
                GeneralInfo = new GeneralInfo { RequestedCurrency = "GBP" },
                Agent = new Agent { UserName = "agent", PrePaymentDeadline = 2 },
                AgentSupplierMapping = Mapping()
            };
        }

        private static HotelSearchRS Search(HotelSearchRQ request)
        {
            // Search fills the response through ref, so its lists start empty rather than null.
            HotelSearchRS response = new HotelSearchRS { HotelStays = new List<HotelStay>(), Filter = new Filter() };
            ((IHotel)new Lorvemex()).Search(request, ref response);
            return response;
        }

        private static Dictionary<string, HotelStay> Stays(HotelSearchRS response)
        {
            // ToDictionary throws on a repeated hotel code, so a duplicate stay fails the test
            // rather than hiding.
            return response.HotelStays.ToDictionary(s => s.BasicPropertyInfo.HotelCode);
        }

        private static HotelRoomRS Price(HotelSearchRQ request, string hotelId)
        {
            // Price returns XML text, which is deserialized here so tests can read fields.
            return new SerializeDeserialize<HotelRoomRS>().DeserializeData(((IHotel)new Lorvemex()).Price(request, hotelId));
        }

        /// <summary>
        /// Returns Book's raw string. A successful booking is XML; the tests expect an empty string
        /// when booking is not live or no credentials match.
        /// </summary>
        private static string Book(string roomTypeCode, List<AgentSupplierMapping> mapping = null)
        {
            Guest adult = new Guest { Title = "Mr", FirstName = "John", LastName = "Smith" };
            // Each room lists the same adult object twice; only the child differs in name and age.
            return ((IHotel)new Lorvemex()).Book(new HotelBookRQ
            {
                TraceId = "book" + Guid.NewGuid().ToString("N"),
                FileBookingId = "FB1",
                GeneralInfo = new GeneralInfo { RequestedCurrency = "GBP" },
                Agent = new Agent { UserName = "agent", PrePaymentDeadline = 2 },
                AgentSupplierMapping = mapping ?? Mapping(),
                StayDateRange = new StayDateRange { Start = Start, End = Start.AddDays(3) },
                Accommodation = new Accommodation { RoomTypeCode = roomTypeCode },
                Rooms = new[]
                {
                    new BookingRoom { Adults = new[] { adult, adult } },
                    new BookingRoom { Adults = new[] { adult, adult }, Childs = new[] { new Guest { Title = "Miss", FirstName = "Lily", LastName = "Smith", Age = 8 } } }
                }
            });
        }

        /// <summary>The cheapest combination that price gives for Thames View Hotel: its Double Room, room only, twice.</summary>
        private static string CheapestLondonCode()
        {
            HotelSearchRQ request = SearchRQ("price", "LON");
            // The search result is dropped, but the search must run first with this same request
            // before Price is called.
            Search(request);
            return Price(request, "GT1001|LON01").RoomTypes.OrderBy(r => r.TotalPrice).First().RoomTypeCode;
        }

        private static string BookedReference()
        {
            // Makes a real booking for the cheapest London combination and keeps only the supplier
            // reference, for the cancel tests.
            return new SerializeDeserialize<HotelBookRS>().DeserializeData(Book(CheapestLondonCode())).SupplierRef;
        }

        private static HotelCancelRQRS CancelRQ(string supplierRef)
        {
            return new HotelCancelRQRS { TraceId = "cancel" + Guid.NewGuid().ToString("N"), SupplierRef = supplierRef, AgentSupplierMapping = Mapping() };
        }

        [Fact]
        public void CitySearch_GivesEachHotelWithRoomsForAllGuests()
        {
            HotelSearchRS response = Search(SearchRQ("city", "LON"));

            Dictionary<string, HotelStay> stays = Stays(response);
            // Keys join the hotel id and its city-side code with "|", the form Price takes as its
            // hotelId.
            Assert.Equal(new[] { "GT1001|LON01", "GT1002|LON02" }, stays.Keys.OrderBy(k => k));
            Assert.Equal(540m, stays["GT1001|LON01"].TotalAmount);
            Assert.Equal(465m, stays["GT1002|LON02"].TotalAmount);
            Assert.Equal("Free CXL until " + Start.AddDays(-9).ToString("dd/MM/yyyy"), stays["GT1001|LON01"].BasicPropertyInfo.CnxPolicy);
            Assert.Equal("Non Refundable", stays["GT1002|LON02"].BasicPropertyInfo.CnxPolicy);
            // Rating and meal filters come back as comma-joined strings; meals are sorted before
            // comparing because their order is not fixed.
            Assert.Equal("4,3", response.Filter.HotelRating);
            Assert.Equal(new[] { "BED & BREAKFAST", "FULL BOARD", "HALF BOARD", "ROOM ONLY" }, response.Filter.Meals.Split(',').OrderBy(m => m));
        }

        [Fact]
        public void SeveralCities_AreSearchedAtOnce()
        {
            Dictionary<string, HotelStay> stays = Stays(Search(SearchRQ("cities", "LON,EDI")));

            // k[2] is the first digit after "GT", so "GT1…" London hotels sort before "GT2…"
            // Edinburgh ones, then by full key.
            Assert.Equal(new[] { "GT1001|LON01", "GT1002|LON02", "GT2001|EDI01", "GT2002|EDI02" }, stays.Keys.OrderBy(k => k[2]).ThenBy(k => k));
            Assert.Equal(840m, stays["GT2001|EDI01"].TotalAmount);
        }

        [Fact]
        public void HotelSearch_GivesOnlyTheHotelsAsked()
        {
            // The city code is empty, so only the hotel ids and their matching LorvemexHC codes,
            // paired by position, choose what is searched.
            HotelSearchRQ request = SearchRQ("hotels", "");
            request.Request.HotelRef = new HotelRef { HotelId = "GT1002,GT2001" };
            request.Request.HotelCity.LorvemexHC = "LON02,EDI01";

            Assert.Equal(new[] { "GT1002|LON02", "GT2001|EDI01" }, Stays(Search(request)).Keys.OrderBy(k => k));
        }

        [Fact]
        public void MealTypeFilter_KeepsHotelsOfferingItForEveryRoom()
        {
            HotelSearchRQ request = SearchRQ("meal", "LON");
            // The unfiltered search runs first with the same TraceId; the second search then
            // applies MealType.
            Search(request);
            request.Request.MealType = "HALF BOARD";

            HotelSearchRS filtered = Search(request);

            HotelStay stay = Assert.Single(filtered.HotelStays);
            // With a meal filter, the meal name is added as a third "|" part of the hotel code.
            Assert.Equal("GT1001|LON01|HALF BOARD", stay.BasicPropertyInfo.HotelCode);
            Assert.Equal(810m, stay.TotalAmount);
            Assert.Equal("HALF BOARD", filtered.Filter.Meals);
        }

        [Fact]
        public void Price_GivesRoomCombinationsWithBookingCodesAndCancelPolicies()
        {
            HotelSearchRQ request = SearchRQ("price", "LON");
            Search(request);

            HotelRoomRS rooms = Price(request, "GT1001|LON01");

            Assert.Equal("Thames View Hotel", rooms.HotelName);
            Assert.Equal("SE1 7PB", rooms.PostCode);
            RoomsType cheapest = rooms.RoomTypes.OrderBy(r => r.TotalPrice).First();
            Assert.Equal(540m, cheapest.TotalPrice);
            Assert.Equal("2 x Double Room", cheapest.RoomType);
            Assert.Equal("2 x Room Only", cheapest.BoardBasis);
            // Each room's code is hotel code, room, board, check-in, check-out and currency joined
            // by "-".
            string code = "LON01-DBL-RO-" + Start.ToString("yyyyMMdd") + "-" + Start.AddDays(3).ToString("yyyyMMdd") + "-GBP";
            // The two rooms' codes are joined with "^", followed by "|1|"; the rest of the code is
            // not checked.
            Assert.StartsWith(code + "^" + code + "|1|", cheapest.RoomTypeCode);
            Assert.Equal("Free CXL until " + Start.AddDays(-9).ToString("dd/MM/yyyy"), cheapest.CnxPolicy);
            Assert.Equal(270m, cheapest.CancelPolicies.CancelPenalties[0].AmountPercent.Amount);
            Assert.Equal("Non Refundable", rooms.RoomTypes.First(r => r.RoomTypeCode.Contains("-FAM-")).CnxPolicy);
        }

        [Fact]
        public void FreeCancellation_IsUntilTheEarliestDeadlineOfAnyRoom()
        {
            RoomStayCandidatesType single = new RoomStayCandidatesType { GuestCounts = new List<GuestCountType> { new GuestCountType { PaxCode = "10", Count = 1 } } };
            string expected = "Free CXL until " + Start.AddDays(-12).ToString("dd/MM/yyyy");
            // Both room orders are tried, so the expected deadline (Start minus 12 days) must come
            // from the earliest room whatever its position. It must hold in both the search
            // summary and the cheapest priced combination.
            foreach (bool singleFirst in new[] { true, false })
            {
                HotelSearchRQ request = SearchRQ("deadline", "EDI");
                // Room 1 of SearchRQ is the room of two adults and a child; the single-adult room
                // replaces the other.
                request.Request.Rooms = singleFirst ? new[] { single, request.Request.Rooms[1] } : new[] { request.Request.Rooms[1], single };

                Assert.Equal(expected, Stays(Search(request))["GT2002|EDI02"].BasicPropertyInfo.CnxPolicy);
                Assert.Equal(expected, Price(request, "GT2002|EDI02").RoomTypes.OrderBy(r => r.TotalPrice).First().CnxPolicy);
            }
        }

        [Fact]
        public void Book_ReservesTheRoomsPriced()
        {
            HotelBookRS booked = new SerializeDeserialize<HotelBookRS>().DeserializeData(Book(CheapestLondonCode()));

            Assert.Equal("Success", booked.Status);
            // The supplier reference must be all digits, the form the cancel tests reuse.
            Assert.Matches("^[0-9]+$", booked.SupplierRef);
            Assert.Equal("London", booked.HotelAddress.CityName);
            Assert.NotEmpty(booked.CancelPolicies.CancelPenalties);
        }

        [Fact]
        public void Cancel_ConfirmsOnceThenFindsNoReference()
        {
            string reference = BookedReference();

            HotelCancelRQRS cancelled = new SerializeDeserialize<HotelCancelRQRS>().DeserializeData(((IHotel)new Lorvemex()).CancelBookingRQRS(CancelRQ(reference)));

            Assert.Equal("Confirmed", cancelled.CancelStatus);
            // The cancel id is "H", the reference, "|", and the reference again; for reference 42
            // it would be "H42|42".
            Assert.Equal("H" + reference + "|" + reference, cancelled.CancelId);
            // A second cancel of the same reference gets a plain string, not XML, so it is
            // compared without deserializing.
            Assert.Equal("No Reference Found!", ((IHotel)new Lorvemex()).CancelBookingRQRS(CancelRQ(reference)));
        }

        [Fact]
        public void PreCancel_GivesTodaysCancellationCost()
        {
            string answer = ((IHotel)new Lorvemex()).PreCancel(CancelRQ(BookedReference()));

            // The booking starts 40 days ahead and free cancellation lasts until 9 days before, so
            // cancelling today costs 0.00 GBP.
            Assert.Contains("<CancelRule Amount=\"0.00\" CurrencyCode=\"GBP\"", answer);
        }

        [Fact]
        public void WithoutSupplierCredentials_NothingIsSearchedOrBooked()
        {
            HotelSearchRQ request = SearchRQ("nocredentials", "LON");
            // With only an "XYZ" mapping, Lorvemex finds no "ABR" credentials; search returns no
            // stays and Book returns an empty string.
            request.AgentSupplierMapping = Mapping("XYZ");

            Assert.Empty(Search(request).HotelStays);
            Assert.Equal("", Book(CheapestLondonCode(), Mapping("XYZ")));
        }

        [Fact]
        public void BookingNotLive_SendsNoBooking()
        {
            // The booking code is fetched while booking is still live; only the Book call runs
            // with IsBookingLive set to "0".
            string code = CheapestLondonCode();
            WriteSettings("0");
            try
            {
                Assert.Equal("", Book(code));
            }
            finally
            {
                // Restored in finally so a failed assert cannot leave later tests with booking
                // switched off.
                WriteSettings("1");
            }
        }

        [Fact]
        public void Currency_OtherThanGbpUsdEur_IsAskedInGbpAndConverted()
        {
            HotelSearchRQ rupees = SearchRQ("inr", "LON");
            rupees.GeneralInfo.RequestedCurrency = "INR";
            // INR is not requested from the supplier; prices come in GBP and are multiplied by
            // this factor: 540 GBP × 100 = 54000 INR.
            rupees.CurrencyConversion = new List<CurrencyConversion> { new CurrencyConversion { FromCurrency = "GBP", CurrentConversionFactor = 100m } };
            HotelSearchRQ dollars = SearchRQ("usd", "LON");
            dollars.GeneralInfo.RequestedCurrency = "USD";

            Assert.Equal(54000m, Stays(Search(rupees))["GT1001|LON01"].TotalAmount);
            // USD is sent to the supplier as asked, so no conversion entry is given and the amount
            // is the supplier's own USD price.
            Assert.Equal(685.80m, Stays(Search(dollars))["GT1001|LON01"].TotalAmount);
        }
    }
}
