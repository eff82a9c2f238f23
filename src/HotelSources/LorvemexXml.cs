/*
 * Classes that XmlSerializer maps the supplier's Hotel element onto. XmlAttribute properties read
 * attributes, undecorated ones read child elements of the same name, and the XmlElement lists take
 * repeated children that sit directly under Rooms, RoomRates and CancelPenalties with no extra
 * wrapper.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace HotelSources
{
    // The supplier's <Hotel> element of OTA_HotelAvailRS, as Lorvemex deserializes it for the room combinations.

    public class Hotel
    {
        public Rooms Rooms { get; set; }
    }

    public class Rooms
    {
        /// <summary>
        /// Each Room child becomes one list item; the element name must match exactly.
        /// </summary>
        [XmlElement("Room")]
        public List<Room> Room { get; set; }
    }

    public class Room
    {
        /// <summary>The RPHs of the requested rooms that this room fits, as a comma list.</summary>
        [XmlAttribute]
        public string RPH { get; set; }
        public RoomType RoomType { get; set; }
        public RoomRates RoomRates { get; set; }
    }

    public class RoomType
    {
        [XmlAttribute]
        public string Name { get; set; }
    }

    public class RoomRates
    {
        [XmlElement("RoomRate")]
        public List<RoomRate> RoomRate { get; set; }
    }

    public class RoomRate
    {
        [XmlAttribute]
        public string BookingCode { get; set; }
        [XmlAttribute]
        public string MealPlan { get; set; }
        public string Special { get; set; }
        public Total Total { get; set; }
        public CancelPenalties CancelPenalties { get; set; }
        /// <summary>
        /// RPH and Name are skipped by the serializer, so they stay null after deserializing until
        /// code sets them.
        /// </summary>
        [XmlIgnore]
        public string RPH { get; set; }
        [XmlIgnore]
        public string Name { get; set; }
    }

    public class Total
    {
        /// <summary>
        /// Kept as text, so parsing it as a number, and the culture used, are left to the caller.
        /// </summary>
        [XmlAttribute]
        public string Amount { get; set; }
        [XmlAttribute]
        public string Currency { get; set; }
    }

    public class CancelPenalties
    {
        [XmlElement("CancelPenalty")]
        public List<CancelPenalty> CancelPenalty { get; set; }
    }

    public class CancelPenalty
    {
        public Deadline Deadline { get; set; }
        public Charge Charge { get; set; }
    }

    public class Deadline
    {
        /// <summary>Days before arrival from which the charge applies.</summary>
        [XmlAttribute]
        public string Units { get; set; }
    }

    public class Charge
    {
        [XmlAttribute]
        public string Amount { get; set; }
    }
}
