/*
 * XmlSerializer shapes for booking and cancelling, read from the request file by Program.
 * HotelBookRQ carries the agent, supplier credentials, stay dates, the chosen RoomTypeCode and
 * each room's guests, while HotelBookRS returns status, references, hotel address and cancel
 * penalties. One HotelCancelRQRS object serves as both the cancel request and its reply.
 */
using System.Collections.Generic;

namespace HotelBookingEngine
{
    public class HotelBookRQ
    {
        public string TraceId { get; set; }
        public string FileBookingId { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        public Agent Agent { get; set; }
        /// <summary>
        /// getCredentials picks the first entry whose SupplierCode equals the supplier's exactly;
        /// when none matches it returns false.
        /// </summary>
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public StayDateRange StayDateRange { get; set; }
        public Accommodation Accommodation { get; set; }
        /// <summary>
        /// One BookingRoom per booked room, each with its own Adults and Childs guests.
        /// </summary>
        public BookingRoom[] Rooms { get; set; }
    }

    public class Accommodation
    {
        /// <summary>The RoomTypeCode that Price gave: booking codes joined by '^', then '|' and the price info.</summary>
        public string RoomTypeCode { get; set; }
    }

    public class BookingRoom
    {
        public Guest[] Adults { get; set; }
        public Guest[] Childs { get; set; }
    }

    public class Guest
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int Age { get; set; }
    }

    public class HotelBookRS
    {
        public string Status { get; set; }
        public string FileBookingId { get; set; }
        public string SupplierRef { get; set; }
        public AddressType HotelAddress { get; set; }
        public string PhoneNo { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }

    public class AddressType
    {
        public string[] AddressLines { get; set; }
        public string PostalCode { get; set; }
        public string CityName { get; set; }
        public string Country { get; set; }
    }

    /// <summary>
    /// Both the cancel request (TraceId, SupplierRef, credentials) and its answer (CancelId, CancelStatus).
    /// </summary>
    public class HotelCancelRQRS
    {
        public string TraceId { get; set; }
        /// <summary>
        /// The supplier reference that cancel and precancel act on; a third command-line argument
        /// overrides the file's value.
        /// </summary>
        public string SupplierRef { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public string CancelId { get; set; }
        public string CancelStatus { get; set; }
    }
}
