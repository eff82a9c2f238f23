/*
 * XmlSerializer shapes for search and room pricing. HotelSearchRQ holds the criteria under Request
 * plus agent, currency and credential data. HotelSearchRS gathers one HotelStay per hotel and a
 * Filter; HotelProperty.GetCommonHotelInfo rewrites each stay's code and extends the filter's
 * ratings. HotelRoomRS describes one hotel's rooms, with its details filled from static data by
 * HotelProperty.GetHotelData and, where blank, from HotelCity by GetCityInfo.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace HotelBookingEngine
{
    public class HotelSearchRQ
    {
        public string EchoToken { get; set; }
        public string TraceId { get; set; }
        public Request Request { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        public Agent Agent { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        /// <summary>
        /// HotelProperty.GetCommonHotelInfo matches hotels on a DataSet's first table by a column
        /// named after the supplier; a set with no tables or no such column matches none.
        /// </summary>
        public DataSet dsHotelData { get; set; }
    }

    public class Request
    {
        public HotelCity HotelCity { get; set; }
        public HotelRef HotelRef { get; set; }
        public StayDateRange StayDateRange { get; set; }
        public RoomStayCandidatesType[] Rooms { get; set; }
        public string MealType { get; set; }
    }

    public class HotelCity
    {
        public string LorvemexCode { get; set; }
        public string LorvemexHC { get; set; }
        public string GTCityId { get; set; }
        public string CityName { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
    }

    public class HotelRef
    {
        public string HotelId { get; set; }
    }

    public class StayDateRange
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class RoomStayCandidatesType
    {
        public List<GuestCountType> GuestCounts { get; set; }
    }

    /// <summary>
    /// PaxCode "10" counts adults, "8" children, whose ages stand in Age as a comma list.
    /// </summary>
    public class GuestCountType
    {
        public string PaxCode { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Ages for the Count children, e.g. Count 2 with "5,9".
        /// </summary>
        public string Age { get; set; }
    }

    public class GeneralInfo
    {
        public string RequestedCurrency { get; set; }
    }

    public class CurrencyConversion
    {
        public string FromCurrency { get; set; }
        public decimal CurrentConversionFactor { get; set; }
    }

    public class Agent
    {
        public string UserName { get; set; }
        /// <summary>Days before a supplier's deadline that the agent must pay or cancel by.</summary>
        public int PrePaymentDeadline { get; set; }
    }

    public class AgentSupplierMapping
    {
        public string SupplierCode { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Context { get; set; }
    }

    public class HotelSearchRS
    {
        public List<HotelStay> HotelStays { get; set; }
        /// <summary>
        /// Must be set before GetCommonHotelInfo runs, because it reads Filter.HotelRating without
        /// a null check; Program creates an empty one.
        /// </summary>
        public Filter Filter { get; set; }
    }

    public class Filter
    {
        /// <summary>
        /// Comma list of distinct ratings: starting from null, ratings "4" then "3.5" then "4" give
        /// "4,3.5".
        /// </summary>
        public string HotelRating { get; set; }
        public string Meals { get; set; } = "";
    }

    public class HotelStay
    {
        public int SourceId { get; set; }
        public BasicPropertyInfoType BasicPropertyInfo { get; set; }
        public decimal TotalAmount { get; set; }
    }

    public class BasicPropertyInfoType
    {
        /// <summary>
        /// After GetCommonHotelInfo this is "GTHotelId|supplier code", e.g. "G7|LX12", or "|LX12"
        /// when the static data lacks the hotel.
        /// </summary>
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        /// <summary>
        /// Holds only the first number of the static rating: "4*" gives "4", and text without
        /// digits gives "".
        /// </summary>
        public string StarRating { get; set; }
        public string Meals { get; set; }
        public string BedType { get; set; }
        public string CnxPolicy { get; set; }
    }

    public class HotelRoomRS
    {
        public string EchoToken { get; set; }
        public string TransactionIdentifier { get; set; }
        public DateTime TimeStamp { get; set; }
        public int SourceId { get; set; }
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public string StarRating { get; set; }
        public string GTCityId { get; set; }
        /// <summary>
        /// GetCityInfo falls back to HotelCity's name only when this is null or empty, and does the
        /// same for CountryName.
        /// </summary>
        public string CityName { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        /// <summary>
        /// GetHotelData fills this and the other contact fields from the first static row, leaving
        /// them unset when the set has no rows.
        /// </summary>
        public string Address { get; set; }
        public string PostCode { get; set; }
        public string PhoneNo { get; set; }
        public string FaxNo { get; set; }
        public string CheckInTime { get; set; }
        public string CheckOutTime { get; set; }
        public RoomsType[] RoomTypes { get; set; }
    }

    public class RoomsType
    {
        public string RoomType { get; set; }
        public string RoomTypeCode { get; set; }
        public string BoardBasis { get; set; }
        public string FilterMealType { get; set; }
        public string Offer { get; set; }
        public decimal TotalPrice { get; set; }
        public string CnxPolicy { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
        public Core.BasicAmenity RoomAmenities { get; set; }
        public string OtherFacilities { get; set; }
        public string AdditionalDetails { get; set; }
    }

    public class CancelPenaltiesType
    {
        public CancelPenaltyType[] CancelPenalties { get; set; }
    }

    public class CancelPenaltyType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        /// <summary>
        /// getDefaultCancelPolicy sets only BasisType here, so Amount stays 0.
        /// </summary>
        public AmountPercentType AmountPercent { get; set; }
    }

    public class AmountPercentType
    {
        public decimal Amount { get; set; }
        public AmountPercentTypeBasisType BasisType { get; set; }
    }

    public enum AmountPercentTypeBasisType
    {
        /// <summary>
        /// DayRates is 0, the enum's default, so an AmountPercent created without a BasisType
        /// counts as DayRates.
        /// </summary>
        DayRates,
        FullStay
    }
}
