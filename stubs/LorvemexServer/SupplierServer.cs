// Stand-in for the supplier's XML server, which cannot be reached from here. It serves the three OTA2014Compact
// paths that Lorvemex posts to, computes each answer from inventory.xml and keeps its reservations in memory while
// it runs. It only asks that a user name be sent: the supplier's sign-in is not rebuilt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace LorvemexServer
{
    public class SupplierServer
    {
        private static readonly XNamespace Ns = "http://parsec.es/hotelapi/OTA2014Compact";
        private static readonly string[] MealPlans = { "RO", "BB", "HB", "FB", "AI" };
        private readonly XElement inventory;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, XElement> reservations = new Dictionary<string, XElement>();
        private int nextReservation = 100001;

        public SupplierServer(string prefix, string inventoryPath)
        {
            inventory = XElement.Load(inventoryPath);
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: LorvemexServer http://127.0.0.1:8085/");
                Environment.Exit(2);
            }
            SupplierServer server = new SupplierServer(args[0], Path.Combine(AppContext.BaseDirectory, "inventory.xml"));
            server.Start();
            Console.WriteLine("Lorvemex stand-in serving " + args[0] + "NewAvailabilityServlet/");
            server.Run();
        }

        public void Start()
        {
            listener.Start();
        }

        /// <summary>Answers one request at a time, for as long as the process runs.</summary>
        public void Run()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                XElement answer;
                try
                {
                    XElement envelope = XElement.Load(context.Request.InputStream);
                    if (string.IsNullOrEmpty(envelope.Descendants().FirstOrDefault(e => e.Name.LocalName == "Username")?.Value))
                        throw new InvalidOperationException("No user name");
                    XElement request = envelope.Descendants().First(e => e.Name.LocalName.StartsWith("OTA_"));
                    if (path.EndsWith("/NewAvailabilityServlet/hotelavail/OTA2014Compact"))
                        answer = Availability(request);
                    else if (path.EndsWith("/NewAvailabilityServlet/hotelres/OTA2014Compact"))
                        answer = Reserve(request);
                    else if (path.EndsWith("/NewAvailabilityServlet/hotelcancel/OTA2014Compact"))
                        answer = Cancel(request);
                    else
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    answer = new XElement("Errors", new XElement("Error", new XAttribute("Type", "NotProcessed"), ex.Message));
                }
                byte[] body = new UTF8Encoding(false).GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + answer.ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// OTA_HotelAvailRQ: each hotel of the city or of the codes asked that has a room for every candidate; the
        /// candidates with equal guests share one Room element per room type that fits them.
        /// </summary>
        private XElement Availability(XElement request)
        {
            XElement search = request.Element(Ns + "HotelSearch");
            string currency = (string)search.Element(Ns + "Currency")?.Attribute("Code") ?? "GBP";
            XElement range = search.Element(Ns + "DateRange");
            DateTime start = DateTime.Parse((string)range.Attribute("Start"), CultureInfo.InvariantCulture);
            DateTime end = DateTime.Parse((string)range.Attribute("End"), CultureInfo.InvariantCulture);
            if (end <= start)
                throw new InvalidOperationException("The stay must last at least one night");

            IEnumerable<XElement> hotels = inventory.Descendants("Hotel");
            XElement hotelRef = search.Element(Ns + "HotelRef");
            if (hotelRef != null)
                hotels = hotels.Where(h => ((string)hotelRef.Attribute("HotelCode")).Split(',').Contains((string)h.Attribute("Code")));
            else
                hotels = hotels.Where(h => (string)h.Parent.Attribute("Code") == (string)search.Element(Ns + "HotelLocation").Attribute("CityCode"));

            var candidates = search.Descendants(Ns + "RoomCandidate").GroupBy(c => new
            {
                Adults = Guests(c, "A"),
                Children = Guests(c, "C")
            }).ToList();

            XElement found = new XElement(Ns + "Hotels");
            foreach (XElement hotel in hotels)
            {
                var rooms = candidates.SelectMany(group => hotel.Elements("Room")
                    .Where(room => group.Key.Adults <= (int)room.Attribute("Adults") && group.Key.Children <= (int)room.Attribute("Children"))
                    .Select(room => new { group, room })).ToList();
                if (candidates.Any(group => rooms.All(r => r.group != group)))
                    continue;
                found.Add(new XElement(Ns + "Hotel", Info(hotel, false), new XElement(Ns + "Rooms", rooms.Select(r =>
                    new XElement(Ns + "Room",
                        new XAttribute("RPH", string.Join(",", r.group.Select(c => (string)c.Attribute("RPH")))),
                        new XElement(Ns + "RoomType", new XAttribute("Name", (string)r.room.Attribute("Name"))),
                        new XElement(Ns + "RoomRates", MealPlans.Where(meal => r.room.Attribute(meal) != null).Select(meal =>
                            RoomRate(string.Join("-", hotel.Attribute("Code").Value, r.room.Attribute("Code").Value, meal,
                                start.ToString("yyyyMMdd"), end.ToString("yyyyMMdd"), currency), out _, out _))))))));
            }
            return new XElement(Ns + "OTA_HotelAvailRS", found);
        }

        /// <summary>OTA_HotelResRQ: a room for each BookingCode with its guests, kept under a new reservation id.</summary>
        private XElement Reserve(XElement request)
        {
            XElement hotel = null;
            XElement rooms = new XElement(Ns + "Rooms");
            foreach (XElement room in request.Descendants(Ns + "Room"))
                rooms.Add(new XElement(Ns + "Room", RoomRate((string)room.Element(Ns + "RoomRate").Attribute("BookingCode"), out hotel, out _), room.Element(Ns + "Guests")));
            if (hotel == null)
                throw new InvalidOperationException("No room to book");

            string id = (nextReservation++).ToString();
            reservations[id] = new XElement(Ns + "HotelRes", new XAttribute("ResStatus", "OK"),
                new XElement(Ns + "HotelResInfo", new XElement(Ns + "HotelResIDs", new XElement(Ns + "HotelResID", new XAttribute("ID", "H" + id)))),
                Info(hotel, true), rooms);
            return BookingInfo(id);
        }

        /// <summary>
        /// OTA_CancelRQ: Transaction Cancel cancels the reservation; PreCancel tells what cancelling it today would cost.
        /// </summary>
        private XElement Cancel(XElement request)
        {
            string id = (string)request.Element(Ns + "UniqueID").Attribute("ID");
            if (!reservations.TryGetValue(id, out XElement reservation) || (string)reservation.Attribute("ResStatus") == "CA")
                throw new InvalidOperationException("No reservation " + id + " to cancel");

            if ((string)request.Attribute("Transaction") == "PreCancel")
            {
                decimal cost = 0;
                foreach (XElement rate in reservation.Descendants(Ns + "RoomRate"))
                {
                    RoomRate((string)rate.Attribute("BookingCode"), out _, out DateTime start);
                    XElement penalties = rate.Element(Ns + "CancelPenalties");
                    cost += (string)penalties.Attribute("NonRefundable") == "1"
                        ? (decimal)rate.Element(Ns + "Total").Attribute("Amount")
                        : penalties.Elements(Ns + "CancelPenalty")
                            .Where(p => (int)p.Element(Ns + "Deadline").Attribute("Units") >= (start - DateTime.Today).Days)
                            .Select(p => (decimal)p.Element(Ns + "Charge").Attribute("Amount")).DefaultIfEmpty(0).Max();
                }
                string currency = (string)reservation.Descendants(Ns + "Total").First().Attribute("Currency");
                return new XElement(Ns + "OTA_CancelRS", new XAttribute("Status", "Pending"),
                    new XElement(Ns + "UniqueID", new XAttribute("Type", "Reservation"), new XAttribute("ID", id)),
                    new XElement(Ns + "CancelInfoRS", new XElement(Ns + "CancelRules",
                        new XElement(Ns + "CancelRule", new XAttribute("Amount", Money(cost)), new XAttribute("CurrencyCode", currency)))));
            }
            reservation.SetAttributeValue("ResStatus", "CA");
            return BookingInfo(id);
        }

        private XElement BookingInfo(string id)
        {
            return new XElement(Ns + "OTA_BookingInfoRS",
                new XElement(Ns + "ResGlobalInfo", new XElement(Ns + "ResIDs", new XElement(Ns + "ResID", new XAttribute("Type", "Reservation"), new XAttribute("ID", id)))),
                new XElement(Ns + "HotelResList", reservations[id]));
        }

        /// <summary>
        /// The rate that a BookingCode "HOTEL-ROOM-MEAL-yyyyMMdd-yyyyMMdd-CURRENCY" names: its total for the stay and
        /// its cancel penalties, in the currency asked.
        /// </summary>
        private XElement RoomRate(string bookingCode, out XElement hotel, out DateTime start)
        {
            string[] part = (bookingCode ?? "").Split('-');
            hotel = part.Length == 6 ? inventory.Descendants("Hotel").FirstOrDefault(h => (string)h.Attribute("Code") == part[0]) : null;
            XElement room = hotel?.Elements("Room").FirstOrDefault(r => (string)r.Attribute("Code") == part[1]);
            decimal perGbp = part.Length == 6 && part[5] == "GBP" ? 1 : (decimal?)inventory.Elements("Currency").FirstOrDefault(c => (string)c.Attribute("Code") == part[5])?.Attribute("PerGBP") ?? 0;
            if (room?.Attribute(part[2]) == null || perGbp == 0
                || !DateTime.TryParseExact(part[3], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
                || !DateTime.TryParseExact(part[4], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime end))
                throw new InvalidOperationException("Unknown BookingCode " + bookingCode);

            decimal total = Math.Round((decimal)room.Attribute(part[2]) * (end - start).Days * perGbp, 2);
            bool nonRefundable = (string)room.Attribute("NonRefundable") == "1" || (string)hotel.Attribute("NonRefundable") == "1";
            return new XElement(Ns + "RoomRate", new XAttribute("BookingCode", bookingCode), new XAttribute("MealPlan", part[2]),
                new XElement(Ns + "Total", new XAttribute("Amount", Money(total)), new XAttribute("Currency", part[5])),
                new XElement(Ns + "CancelPenalties", new XAttribute("NonRefundable", nonRefundable ? "1" : "0"),
                    nonRefundable ? null : (room.Elements("Penalty").Any() ? room : hotel).Elements("Penalty").OrderByDescending(p => (int)p.Attribute("Days")).Select(p =>
                        new XElement(Ns + "CancelPenalty",
                            new XElement(Ns + "Deadline", new XAttribute("Units", (string)p.Attribute("Days"))),
                            new XElement(Ns + "Charge", new XAttribute("Amount", Money(total * (decimal)p.Attribute("Percent") / 100)))))));
        }

        private static XElement Info(XElement hotel, bool withAddress)
        {
            return new XElement(Ns + "Info",
                new XAttribute("HotelCode", (string)hotel.Attribute("Code")),
                new XAttribute("HotelName", (string)hotel.Attribute("Name")),
                new XAttribute("Rating", (string)hotel.Attribute("Rating")),
                withAddress ? new XElement(Ns + "Address",
                    new XElement(Ns + "AddressLine", (string)hotel.Attribute("Address")),
                    new XElement(Ns + "PostalCode", (string)hotel.Attribute("PostalCode")),
                    new XElement(Ns + "CityName", (string)hotel.Parent.Attribute("Name")),
                    new XElement(Ns + "CountryName", (string)hotel.Parent.Attribute("Country"))) : null,
                withAddress ? new XElement(Ns + "Contacts", new XAttribute("Phone", (string)hotel.Attribute("Phone"))) : null);
        }

        private static int Guests(XElement candidate, string ageCode)
        {
            return candidate.Descendants(Ns + "Guest").Where(g => (string)g.Attribute("AgeCode") == ageCode).Sum(g => (int)g.Attribute("Count"));
        }

        private static string Money(decimal amount)
        {
            return Math.Round(amount, 2).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
