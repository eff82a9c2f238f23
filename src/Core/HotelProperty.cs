using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using HotelBookingEngine;

namespace Core
{
    /// <summary>
    /// Joins a supplier's hotels to the engine's static hotel data.
    /// </summary>
    public static class HotelProperty
    {
        /// <summary>
        /// Makes the stay's supplier hotel code "GTHotelId|code" and takes name and rating from the static data, adding
        /// the rating to the response's filter; a hotel that the data lacks keeps its code behind an empty GT id.
        /// </summary>
        public static void GetCommonHotelInfo(DataSet ds, string supplier, ref HotelSearchRS response, ref HotelStay stay)
        {
            string code = stay.BasicPropertyInfo.HotelCode;
            DataTable hotels = ds?.Tables.Count > 0 ? ds.Tables[0] : null;
            DataRow row = hotels != null && hotels.Columns.Contains(supplier)
                ? hotels.Rows.Cast<DataRow>().FirstOrDefault(r => (r[supplier] as string) == code) : null;
            stay.BasicPropertyInfo.HotelCode = Field(row, "GTHotelId") + "|" + code;
            if (row != null)
            {
                stay.BasicPropertyInfo.HotelName = Field(row, "HotelName");
                string rating = stay.BasicPropertyInfo.StarRating = GetStarRating(Field(row, "StarRating"));
                if (rating != "" && !(response.Filter.HotelRating ?? "").Split(',').Contains(rating))
                    response.Filter.HotelRating += (string.IsNullOrEmpty(response.Filter.HotelRating) ? "" : ",") + rating;
            }
        }

        /// <summary>
        /// The number of stars in a rating text such as "4", "4*" or "3.5 stars".
        /// </summary>
        public static string GetStarRating(string rating)
        {
            return Regex.Match(rating ?? "", @"\d+(\.\d+)?").Value;
        }

        public static void GetHotelData(ref HotelRoomRS hotel, DataSet ds, ref BasicAmenity amenity, ref string others)
        {
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                return;
            DataRow row = ds.Tables[0].Rows[0];
            hotel.HotelName = Field(row, "HotelName");
            hotel.StarRating = GetStarRating(Field(row, "StarRating"));
            hotel.Address = Field(row, "Address");
            hotel.CityName = Field(row, "CityName");
            hotel.CountryName = Field(row, "CountryName");
            hotel.PostCode = Field(row, "PostCode");
            hotel.PhoneNo = Field(row, "PhoneNo");
            hotel.FaxNo = Field(row, "FaxNo");
            hotel.CheckInTime = Field(row, "CheckInTime");
            hotel.CheckOutTime = Field(row, "CheckOutTime");
            amenity.Amenities = Field(row, "RoomAmenities");
            others = Field(row, "HotelAmenities");
        }

        public static void GetCityInfo(ref HotelRoomRS hotel, HotelCity city)
        {
            if (string.IsNullOrEmpty(hotel.CityName))
                hotel.CityName = city.CityName;
            if (string.IsNullOrEmpty(hotel.CountryName))
                hotel.CountryName = city.CountryName;
        }

        private static string Field(DataRow row, string column)
        {
            return row != null && row.Table.Columns.Contains(column) ? Convert.ToString(row[column]) : "";
        }
    }
}
