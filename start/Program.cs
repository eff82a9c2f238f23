/*
 * Runs one engine job from the command line: the first argument names the job, the second the
 * request file, and an optional third supplies the hotel id, room type code or supplier reference.
 * The request is deserialized into the job's type, passed to the matching IHotel method, and its
 * string result printed. Exit code 2 means bad usage or an unknown job; 0 is returned otherwise,
 * even when the result is empty.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Core;
using HotelBookingEngine;
using HotelSources;

namespace Start
{
    /// <summary>
    /// Does the engine's part for one job: reads the request file, hands it to Lorvemex as IHotel and prints the result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // price needs three arguments, so "price req.xml" stops here with code 2.
            if (args.Length < 2 || (args[0] == "price" && args.Length < 3))
            {
                Console.Error.WriteLine("usage: search FILE | price FILE HOTELID | book FILE [ROOMTYPECODE] | cancel FILE [SUPPLIERREF] | precancel FILE [SUPPLIERREF]");
                return 2;
            }
            // Set on the static before any call, from appSettings "LorvemexURL".
            Lorvemex.HotelActionURL = ConfigurationManager.AppSettings["LorvemexURL"];
            IHotel hotel = new Lorvemex();
            string request = File.ReadAllText(args[1]);
            string extra = args.Length > 2 ? args[2] : null;
            string result;
            switch (args[0])
            {
                case "search":
                    HotelSearchRS response = new HotelSearchRS { HotelStays = new List<HotelStay>(), Filter = new Filter() };
                    hotel.Search(Read<HotelSearchRQ>(request), ref response);
                    result = Common.Serialize(response);
                    break;
                case "price":
                    result = hotel.Price(Read<HotelSearchRQ>(request), extra);
                    break;
                case "book":
                    HotelBookRQ book = Read<HotelBookRQ>(request);
                    // Accommodation must be present in the file for this override, else a
                    // NullReferenceException is thrown.
                    if (extra != null)
                        book.Accommodation.RoomTypeCode = extra;
                    result = hotel.Book(book);
                    break;
                case "cancel":
                case "precancel":
                    HotelCancelRQRS cancel = Read<HotelCancelRQRS>(request);
                    if (extra != null)
                        cancel.SupplierRef = extra;
                    result = args[0] == "cancel" ? hotel.CancelBookingRQRS(cancel) : hotel.PreCancel(cancel);
                    break;
                default:
                    Console.Error.WriteLine("unknown job " + args[0]);
                    return 2;
            }
            Console.WriteLine(result);
            if (string.IsNullOrEmpty(result))
                Console.Error.WriteLine("No result: see " + Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["AuditPath"], "audit.log"));
            return 0;
        }

        private static T Read<T>(string xml)
        {
            // Malformed XML or a wrong root makes XmlSerializer throw InvalidOperationException,
            // which is not caught here and ends the process.
            return new SerializeDeserialize<T>().DeserializeData(xml);
        }
    }
}
