using System.Data;
using System.Linq;

namespace Core
{
    /// <summary>
    /// The engine's static hotel data: the "Hotel" rows of the XML file that appSettings "HotelStaticData" names,
    /// each with GTHotelId and a column per supplier holding that supplier's hotel code.
    /// </summary>
    public class HotelStaticData
    {
        public string CountryCode { get; set; }
        public string GTHotelId { get; set; }

        public DataSet GetHotelDetail()
        {
            return Select("CountryCode", CountryCode);
        }

        public DataSet GetHotelDetailByGTHotelId()
        {
            return Select("GTHotelId", GTHotelId);
        }

        private static DataSet Select(string column, string value)
        {
            DataSet all = new DataSet();
            all.ReadXml(Common.SettingPath("HotelStaticData"));
            DataTable hotels = all.Tables["Hotel"];
            DataSet ds = new DataSet();
            DataTable selected = hotels.Clone();
            foreach (DataRow row in hotels.Rows.Cast<DataRow>().Where(r => (r[column] as string) == value))
                selected.ImportRow(row);
            ds.Tables.Add(selected);
            return ds;
        }
    }
}
