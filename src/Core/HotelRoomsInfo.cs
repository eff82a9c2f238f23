using System.Collections.Generic;
using System.Linq;

namespace Core
{
    public class BasicAmenity
    {
        public string Amenities { get; set; }
    }

    public static class HotelRoomsInfo
    {
        /// <summary>
        /// One text for the rooms' values, each distinct value once with its count, e.g. "2 x Double, 1 x Twin".
        /// </summary>
        public static string GetHotelRoomInfo(List<string> values)
        {
            return string.Join(", ", values.GroupBy(v => v).Select(g => g.Count() + " x " + g.Key));
        }
    }
}
