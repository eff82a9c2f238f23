/*
 * Persists supplier XML files and a running text log under the folder that appSettings "AuditPath"
 * resolves to through Common.SettingPath. SaveXml and FetchHotelXml write and read name.xml files,
 * and InsertBookingDetail builds a Booking document, saves it under Bookings/ by trace id and then
 * logs it. Add, HotelBookingLog and InsertBookingDetail all funnel into Log, which appends one
 * timestamped, pipe-separated line to audit.log under a shared lock.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Core
{
    /// <summary>
    /// Keeps the supplier XML and a log of each interaction under the folder that appSettings "AuditPath" names.
    /// </summary>
    public static class Audit
    {
        /// <summary>
        /// Held only around the append, so threads of this process never interleave lines; it does
        /// not coordinate separate processes.
        /// </summary>
        private static readonly object logLock = new object();

        private static string XmlPath(string name)
        {
            // name may hold a subfolder: "Bookings/T1" gives AuditPath/Bookings/T1.xml, which is
            // why SaveXml creates the file's own folder first.
            return Path.Combine(Common.SettingPath("AuditPath"), name + ".xml");
        }

        public static void SaveXml(string name, string xml)
        {
            string path = XmlPath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A null xml still overwrites any earlier file of that name with an empty one.
            File.WriteAllText(path, xml ?? "");
        }

        public static string FetchHotelXml(string name)
        {
            string path = XmlPath(name);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public static void Add(string traceid, string eventType, string message, string detail, string supplier, bool success, string request, string response, int supplierCount = 0, int parseCount = 0)
        {
            Log(traceid, eventType, supplier, success ? "OK" : "FAIL", message, "hotels " + supplierCount + ", parsed " + parseCount, detail);
        }

        public static void HotelBookingLog(string traceid, string eventType, string message, string detail, string supplier, bool success)
        {
            Log(traceid, eventType, supplier, success ? "OK" : "FAIL", message, detail);
        }

        public static void InsertBookingDetail(string fileBookingId, string traceId, string supplier, string userName, string status, string supplierRQ, string supplierRS, string bookRQ, string bookRS, string source)
        {
            // supplier and status are not null-guarded like the other attributes, and XAttribute
            // throws on a null value.
            SaveXml("Bookings/" + traceId, new XElement("Booking",
                new XAttribute("FileBookingId", fileBookingId ?? ""), new XAttribute("TraceId", traceId ?? ""),
                new XAttribute("Supplier", supplier), new XAttribute("Agent", userName ?? ""), new XAttribute("Success", status),
                new XElement("SupplierRQ", supplierRQ), new XElement("SupplierRS", supplierRS),
                new XElement("BookRQ", bookRQ), new XElement("BookRS", bookRS)).ToString());
            Log(traceId, "Book", source, status, "booking " + fileBookingId + " recorded");
        }

        public static string SerializeError(string message, string traceid)
        {
            return new XElement("Error", new XAttribute("TraceId", traceid ?? ""), message).ToString();
        }

        private static void Log(params string[] fields)
        {
            // Removing \r before turning \n into a space makes "a\r\nb" read "a b", so each entry
            // stays on one line.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + string.Join(" | ", fields).Replace("\r", "").Replace("\n", " ");
            lock (logLock)
            {
                Directory.CreateDirectory(Common.SettingPath("AuditPath"));
                File.AppendAllText(Path.Combine(Common.SettingPath("AuditPath"), "audit.log"), line + Environment.NewLine);
            }
        }
    }
}
