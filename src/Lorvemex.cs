/*
 * Connects the booking engine to one hotel supplier by posting hand-built SOAP XML over HTTP for
 * search, room pricing, booking, cancellation and pre-cancellation. Each entry point first loads
 * credentials into instance fields, then builds a request with a StringBuilder, sends it through
 * GetSupplierRS, parses the reply into engine types and records the outcome through Audit. Search
 * saves the raw availability reply under a key built from the trace id. Search_Filter and Price
 * read that saved reply back before they would call the supplier, so a Search on the same trace id
 * must come first for them to reuse it. Per-call state (request, trace id, conversion rate,
 * credentials) lives in fields that each entry point overwrites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HotelBookingEngine;
using Core;
using System.Xml;
using System.Net;
using System.IO;
using System.Configuration;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Security;

namespace HotelSources
{
    /// <summary>
    /// IHotel implementation for this supplier. Its public entry points are Search, Search_Filter,
    /// Price, Book, CancelBookingRQRS and PreCancel; the private helpers build or parse one message
    /// each.
    /// </summary>
    public class Lorvemex : IHotel
    {
        /// <summary>
        /// Filled by getCredentials through ref parameters. Each of the four request builders
        /// writes them into the wsse Security header, so they stay empty until a credential lookup
        /// succeeds.
        /// </summary>
        public string _userName = string.Empty;
        public string _password = string.Empty;
        public string _lorvemexContext = string.Empty;
        /// <summary>
        /// Base endpoint. Each operation appends its own segment (hotelavail, hotelres or
        /// hotelcancel), and GetSupplierRS then appends EndActionName to form the full URI.
        /// </summary>
        public static string HotelActionURL = "https://parsysxml.abreuonline.com/NewAvailabilityServlet/";
        public static string EndActionName = "/OTA2014Compact";
        /// <summary>
        /// Set by Search and Price. GetSearchRQ, GetSearchRS, GetRoomRS, GetRoomCombination and
        /// GetInfo read it instead of taking a parameter, so it must be assigned before any of them
        /// runs.
        /// </summary>
        private HotelSearchRQ _searchRequest;
        /// <summary>
        /// Trace id of the current call. It keys every saved XML and audit row, and Search_Filter
        /// and Price use it to find the reply that Search saved.
        /// </summary>
        string traceid = string.Empty;
        /// <summary>
        /// Multiplier from GBP to the requested currency. It is replaced only when the requested
        /// currency is not GBP, USD or EUR, because the supplier is then asked to price in GBP. For
        /// example, with a GBP factor of 100, a 125.50 total becomes 12550.00.
        /// </summary>
        decimal ConversionRate = decimal.One;

        /// <summary>
        /// Constructor
        /// </summary>
        public Lorvemex()
        {
        }

        /// <summary>
        /// Runs an availability search and appends hotels to response.HotelStays. With no meal
        /// filter it calls the supplier: a comma-separated city code list sends one request per
        /// city in parallel, and a single code sends one request. With a meal filter it makes no
        /// call and re-parses the saved reply through Search_Filter. Exceptions are audited rather
        /// than thrown, so the caller sees only the stays that were added before any failure.
        /// </summary>
        public void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response)
        {
            try
            {
                // Credentials must load first because every request envelope embeds them. If the
                // lookup fails, only an audit row is written and response is left unchanged.
                if (getCredentials(pSearchRequest.AgentSupplierMapping))
                {
                    string searchRQ = string.Empty;
                    string searchRS = string.Empty;
                    // Passed by ref into GetSearchRS. SupplierCount adds up hotels found in the
                    // replies, and ParseCount counts hotels that produced a stay; both go into the
                    // success audit row.
                    int SupplierCount = 0; int ParseCount = 0;

                    // Stored on the instance because GetSearchRQ and GetSearchRS read the request
                    // from this field, not from a parameter.
                    _searchRequest = pSearchRequest;
                    traceid = _searchRequest.TraceId;
                    // An empty MealType means a fresh search. A set MealType means the user is
                    // narrowing results already fetched for this trace id, which Search_Filter
                    // handles from the saved reply.
                    if (string.IsNullOrEmpty(_searchRequest.Request.MealType))
                    {
                        try
                        {
                            // A code list such as 'A,B' triggers one supplier request per code; a
                            // code without a comma goes to the single-request path.
                            if (pSearchRequest.Request.HotelCity.LorvemexCode.Contains(","))
                            {
                                string ResponseXml = string.Empty;
                                string RequestXml = string.Empty;
                                // Collects stays from the parallel workers instead of the caller's
                                // response. It starts with the caller's Filter so GetSearchRS can
                                // add meal and rating values there.
                                HotelSearchRS response_multi = new HotelSearchRS();
                                response_multi.HotelStays = new List<HotelStay>();
                                response_multi.Filter = response.Filter;

                                // Each city code is searched concurrently. The lock serializes the
                                // string appends and GetSearchRS, because string += and List.Add
                                // are not thread-safe. A failure for one city is audited with that
                                // city's code in the key and does not stop the others.
                                Parallel.ForEach(pSearchRequest.Request.HotelCity.LorvemexCode.Split(','), (CityCode) =>
                                {
                                    // GetSearchRQ uses CityCode only when the request's city code
                                    // contains a comma, which is always true on this branch.
                                    string rq = GetSearchRQ(CityCode);
                                    string cityRS = string.Empty;
                                    if (GetSupplierRS(rq, HotelActionURL + "hotelavail", ref cityRS))
                                    {
                                        lock (response_multi)
                                        {
                                            // Raw requests and replies are concatenated so that,
                                            // after the loop, one combined audit entry covers all
                                            // cities.
                                            RequestXml += rq;
                                            ResponseXml += cityRS;
                                            GetSearchRS(cityRS, ref response_multi, ref SupplierCount, ref ParseCount);
                                        }
                                    }
                                    else
                                    {
                                        Audit.SaveXml("Lorvemex/Search/RQ_" + CityCode + traceid, rq);
                                        Audit.SaveXml("Lorvemex/Search/RS_" + CityCode + traceid, cityRS);
                                        Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, "Lorvemex", false, rq, cityRS);
                                    }                                   
                                });
                                // The merged result is saved and appended only when at least one
                                // hotel parsed. If every city failed or returned nothing, no
                                // success row and no saved reply are written.
                                if (response_multi != null && response_multi.HotelStays != null && response_multi.HotelStays.Count > 0)
                                {
                                    // The concatenated replies are wrapped in one root element so
                                    // the saved text loads as a single XML document when
                                    // Search_Filter or Price read it back.
                                    Audit.SaveXml("Lorvemex/Search/RQ_" + traceid, "<HotelRequests>" + RequestXml + "</HotelRequests>");
                                    Audit.SaveXml("Lorvemex/Search/RS_" + traceid, "<HotelResults>" + ResponseXml + "</HotelResults>");
                                    // Concat keeps any stays already in the caller's list and
                                    // appends the new ones after them.
                                    response.HotelStays = response.HotelStays.Concat(response_multi.HotelStays.ToList()).ToList();
                                    Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, "Lorvemex", true, "<HotelRequests>" + RequestXml + "</HotelRequests>", "<HotelResults>" + ResponseXml + "</HotelResults>", SupplierCount, ParseCount);
                                }                                
                            }
                            else
                            {
                                // Single-city request. It is saved here and sent in the combined
                                // condition below.
                                searchRQ = GetSearchRQ();
                                Audit.SaveXml("Lorvemex/Search/RQ_" + traceid, searchRQ);
                            }
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Search.ToString(), "error while generating search request:-" + ex.Message, ex.ToString(), "Lorvemex", false, "", "");
                        }
                        // On the single-city path searchRS is still empty here, so the || falls
                        // through to GetSupplierRS, which fills searchRS by ref. Multi-city calls
                        // skip both this branch and the failure branch, because each one tests for
                        // a comma first.
                        if (!pSearchRequest.Request.HotelCity.LorvemexCode.Contains(",") && (searchRS != string.Empty || GetSupplierRS(searchRQ, HotelActionURL + "hotelavail", ref searchRS)))
                        {
                            try
                            {
                                // Saved under the same key and with the same wrapping root as the
                                // multi-city path, so later readers see one shape.
                                Audit.SaveXml("Lorvemex/Search/RS_" + traceid, "<HotelResults>" + searchRS + "</HotelResults>");                                                                
                                // Parses straight into the caller's response, since only one
                                // thread runs on this path.
                                GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                                Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, "Lorvemex", true, searchRQ, searchRS, SupplierCount, ParseCount);
                            }
                            catch (Exception ex)
                            {
                                Audit.Add(traceid, EventType.Search.ToString(), "exception while parsing response: Exception- " + ex.Message, ex.ToString(), "Lorvemex", false, searchRQ, "");
                            }
                        }
                        else
                        {
                            // Keeps multi-city calls, which were already audited per city inside
                            // the loop, out of this failure row.
                            if (!pSearchRequest.Request.HotelCity.LorvemexCode.Contains(","))
                            {
                                Audit.SaveXml("Lorvemex/Search/RS_" + traceid, searchRS);
                                Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, "Lorvemex", false, searchRQ, searchRS);
                            }
                        }
                    }
                    else
                        Search_Filter(ref response);
                }
                else
                    Audit.Add(traceid, EventType.Search.ToString(), "Credentials Not Found", "", "Lorvemex", false, "", "");
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "Lorvemex", false, "", "");
            }
        }

        /// <summary>
        /// Applies the requested meal types to the search answer kept under the trace id.
        /// </summary>
        /// <param name="response"></param>
        public void Search_Filter(ref HotelSearchRS response)
        {
            // Relies on traceid and _searchRequest already being set on this instance by an
            // earlier Search call with the same request. GetSearchRS applies
            // _searchRequest.Request.MealType, so only rates whose mapped board basis is in that
            // list count, and each hotel code gets '|meal' appended.
            try
            {
                string searchRS = string.Empty;
                try
                {
                    int SupplierCount =0;int  ParseCount = 0;
                    // Reads the wrapped reply that Search saved. The counters are local and are
                    // not reported on this path.
                    searchRS = Audit.FetchHotelXml("Lorvemex/Search/RS_" + traceid);
                    GetSearchRS(searchRS, ref response,ref SupplierCount,  ref ParseCount);
                }
                catch (Exception ex)
                {
                    Audit.Add(traceid, EventType.Search.ToString(), "exception while applying mealtype filter: Exception- " + ex.Message, ex.ToString(), "Lorvemex", false, Common.Serialize(_searchRequest), "");
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "Lorvemex", false, "", "");
            }
        }

        /// <summary>
        /// Returns the serialized HotelRoomRS for one hotel, or an empty string on any failure.
        /// HotelId is split on '|': part 0 drives the static-data lookup, part 1 must equal the
        /// supplier hotel code, and an optional part 2 filters meals (see GetRoomRS).
        /// </summary>
        public string Price(HotelSearchRQ pSearchRequest, string HotelId)
        {
            string Price = string.Empty;
            try
            {
                if (getCredentials(pSearchRequest.AgentSupplierMapping))
                {
                    string searchRQ = string.Empty;
                    string searchRS = string.Empty;

                    _searchRequest = pSearchRequest;

                    // Set before the fetch below, because both the saved-reply key and all audit
                    // rows depend on it.
                    traceid = _searchRequest.TraceId;
                    try
                    {
                        // Reusing the reply that Search saved avoids a second availability call
                        // for the same trace.
                        searchRS = Audit.FetchHotelXml("Lorvemex/Search/RS_" + traceid);
                        if (searchRS == string.Empty)
                        {
                            // When EchoToken is 'PRICE', GetSearchRQ searches for one hotel by
                            // HotelRef. It takes part 1 of the request's own
                            // Request.HotelRef.HotelId, not the HotelId parameter.
                            searchRQ = GetSearchRQ();
                            Audit.SaveXml("Lorvemex/Rooms/RQ_" + traceid, searchRQ);
                        }
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.Room.ToString(), "error while generating search request: Exception- " + ex.Message, ex.ToString(), "Lorvemex", false, "", "");
                    }
                    // Same short-circuit as in Search: a stored reply skips the network call,
                    // while an empty one makes GetSupplierRS fill searchRS.
                    if (searchRS != string.Empty || GetSupplierRS(searchRQ, HotelActionURL + "hotelavail", ref searchRS))
                    {
                        try
                        {
                            // searchRQ is non-empty only when a fresh call was made. Only then is
                            // the reply wrapped and saved, so later Price calls on this trace
                            // reuse it; a stored reply is already wrapped.
                            if (!string.IsNullOrEmpty(searchRQ))
                            {
                                searchRS = "<HotelResults>" + searchRS + "</HotelResults>";
                                Audit.SaveXml("Lorvemex/Search/RS_" + traceid, searchRS);
                            }
                            // Stays empty when no hotel in the reply carries the code in part 1 of
                            // HotelId.
                            Price = GetRoomRS(searchRS, HotelId);
                            Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelBookingEngine.HotelSource.Lorvemex, Price);
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Room.ToString(), "exception while parsing response: Exception- " + ex.Message, ex.ToString(), "Lorvemex", false, searchRQ, "");
                        }
                    }
                    else
                        Audit.Add(traceid, EventType.Room.ToString(), "exception while supplier interation", string.Empty, "Lorvemex", false, searchRQ, searchRS);
                }
                else
                    Audit.Add(traceid, EventType.Room.ToString(), "Credentials Not Found", "", "Lorvemex", false, "", "");
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Room.ToString(), ex.Message, ex.ToString(), "Lorvemex", false, "", "");
            }
            return Price;
        }

        #region Search

        /// <summary>
        /// GET Request XML
        /// </summary>
        /// <returns></returns>
        private string GetSearchRQ(string CityCode = "")
        {
            // Builds the availability envelope by string concatenation. Codes and ages pass
            // through SecurityElement.Escape, and numeric counts are written as they are. CityCode
            // matters only when the request's city code is a comma list.
            Request hRequest = _searchRequest.Request;
            StringBuilder AbreSB = new StringBuilder();

            AbreSB.Append("<?xml version='1.0' encoding='utf-8' ?>");
            AbreSB.Append("<soap-env:Envelope xmlns:soap-env='http://schemas.xmlsoap.org/soap/envelope/'>");
            AbreSB.Append("<soap-env:Header>");
            AbreSB.Append("<wsse:Security xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>");
            AbreSB.Append("<wsse:Username>" + _userName + "</wsse:Username>");
            AbreSB.Append("<wsse:Password>" + _password + "</wsse:Password>");
            AbreSB.Append("<Context>" + _lorvemexContext + "</Context>");
            AbreSB.Append("</wsse:Security>");
            AbreSB.Append("</soap-env:Header>");
            AbreSB.Append("<soap-env:Body>");
            AbreSB.Append("<OTA_HotelAvailRQ xmlns='http://parsec.es/hotelapi/OTA2014Compact' CancelPenalties='1' DetailLevel='2'>");
            AbreSB.Append("<HotelSearch AvailableOnly='1'>");
            // The supplier prices in the requested currency when it is GBP, USD or EUR; otherwise
            // it prices in GBP, which is later multiplied by ConversionRate. For example, a
            // request in 'INR' produces Code='GBP'.
            AbreSB.Append("<Currency Code='" + ((_searchRequest.GeneralInfo.RequestedCurrency == "GBP" || _searchRequest.GeneralInfo.RequestedCurrency == "USD" || _searchRequest.GeneralInfo.RequestedCurrency == "EUR") ? _searchRequest.GeneralInfo.RequestedCurrency : "GBP") + "'/>");
            // A PRICE call, or a request that names a hotel, searches by HotelRef; other requests
            // search by city. For PRICE the code is part 1 of the request's HotelId ('G1|H22'
            // gives 'H22'), and hRequest.HotelRef must be non-null. Otherwise LorvemexHC is used
            // with spaces and outer commas trimmed, or '' if it is empty. The DateRange append
            // sharing the else line is a separate statement and runs for both branches, with dates
            // in yyyy-MM-dd.
            if (_searchRequest.EchoToken.ToUpper() == "PRICE" || (hRequest.HotelRef != null && !string.IsNullOrEmpty(hRequest.HotelRef.HotelId)))
                AbreSB.Append("<HotelRef HotelCode='" + SecurityElement.Escape(_searchRequest.EchoToken.ToUpper() == "PRICE" ? hRequest.HotelRef.HotelId.Split('|')[1] : (!string.IsNullOrEmpty(_searchRequest.Request.HotelCity.LorvemexHC) ? _searchRequest.Request.HotelCity.LorvemexHC.Trim().TrimStart(',').TrimEnd(',') : "")) + "' />");
            else
                AbreSB.Append("<HotelLocation CityCode='" + SecurityElement.Escape(_searchRequest.Request.HotelCity.LorvemexCode.Contains(",") ? CityCode : _searchRequest.Request.HotelCity.LorvemexCode) + "'/>"); AbreSB.Append("<DateRange Start='" + hRequest.StayDateRange.Start.ToString("yyyy-MM-dd") + "' End='" + hRequest.StayDateRange.End.ToString("yyyy-MM-dd") + "'/>");
            // RPH numbers rooms from 1 in request order. GetSearchRS and GetRoomCombination match
            // supplier rooms back to requested rooms by this number.
            AbreSB.Append("<RoomCandidates>");
            int roomSeq = 1;
            
            foreach (RoomStayCandidatesType room in hRequest.Rooms)
            {
                // Children are the GuestCounts entry with PaxCode '8' and adults the one with
                // '10'. First() throws when a room has no adult entry, and that exception ends up
                // in the caller's catch.
                GuestCountType ChildGCT = room.GuestCounts.Where(x => x.PaxCode == "8").FirstOrDefault();
                AbreSB.Append("<RoomCandidate RPH='" + roomSeq++ + "'>");
                AbreSB.Append("<Guests>");
                AbreSB.Append("<Guest AgeCode='A' Count='" + room.GuestCounts.Where(a => a.PaxCode == "10").First().Count + "'/>");
                if (ChildGCT != null)
                {
                    // Child ages arrive as a comma list. Grouping writes one Guest per distinct
                    // age with its count, most frequent first; for example, '5,8,5' gives Count=2
                    // Age=5, then Count=1 Age=8.
                    var results = from x in ChildGCT.Age.Split(',')
                                  group x by x into g
                                  let count = g.Count()
                                  orderby count descending
                                  select new { Value = g.Key, Count = count };
                    foreach (var child in results)
                    {
                        AbreSB.Append("<Guest AgeCode='C' Count='" + child.Count + "' Age='" + SecurityElement.Escape(child.Value) + "'/>");
                    }
                }
                AbreSB.Append("</Guests>");
                AbreSB.Append("</RoomCandidate>");
            }
            
            AbreSB.Append("</RoomCandidates>");
            AbreSB.Append("</HotelSearch>");
            AbreSB.Append("</OTA_HotelAvailRQ>");
            AbreSB.Append("</soap-env:Body>");
            AbreSB.Append("</soap-env:Envelope>");
            return AbreSB.ToString();
        }
        /// <summary>
        /// Parse search response XML
        /// </summary>
        /// <returns></returns>
        private void GetSearchRS(string searchRS, ref HotelSearchRS response, ref int SupplierCount, ref int ParseCount)
        {
            // Turns one availability reply into HotelStays on response. A hotel is kept only when
            // every requested room has an eligible priced rate. Its total is the sum of each
            // room's cheapest eligible rate, multiplied by ConversionRate. Any exception is
            // audited and ends parsing, and stays added before it remain.
            try
            {
                XmlNode n;
                XmlDocument doc = new XmlDocument();
                // The declaration and the default namespace are stripped so the unprefixed XPath
                // below can match; with the namespace left in, SelectNodes would find nothing.
                // LoadXml runs before the emptiness check, so an empty reply throws into the
                // catch.
                doc.LoadXml(searchRS.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "").Replace("xmlns=\"http://parsec.es/hotelapi/OTA2014Compact\"", ""));

                if (!string.IsNullOrEmpty(searchRS))
                {
                    List<HotelStay> lstHList = new List<HotelStay>();
                    // For currencies the supplier cannot price in, the GBP factor is taken from
                    // the request. FirstOrDefault yields null when there is no GBP entry, and
                    // reading CurrentConversionFactor then throws.
                    if (_searchRequest.GeneralInfo.RequestedCurrency != "GBP" && _searchRequest.GeneralInfo.RequestedCurrency != "USD" && _searchRequest.GeneralInfo.RequestedCurrency != "EUR")
                        ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;

                    // Static hotel data is loaded by country only when the request has none yet,
                    // and is cached on the request for later hotels and calls. GetRoomRS replaces
                    // it with a per-hotel lookup.
                    if (_searchRequest.dsHotelData == null)
                    {
                        HotelStaticData hsd = new HotelStaticData();
                        hsd.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                        _searchRequest.dsHotelData = hsd.GetHotelDetail();
                    }

                    decimal hSearchAmount = decimal.Zero;
                    decimal RoomAmount = decimal.Zero;
                    int roomSeq = 1;
                    string rateAmount = string.Empty;
                    string mealType = string.Empty;
                    string basisType = string.Empty;

                    // '//' finds hotels at any depth, so the same path works on one raw reply and
                    // on the multi-city text wrapped in HotelResults. SupplierCount adds every
                    // hotel node, whether or not it is kept.
                    XmlNodeList hotels = doc.SelectNodes("//OTA_HotelAvailRS/Hotels/Hotel");
                    SupplierCount = SupplierCount + hotels.Count;
                    foreach (XmlNode hotel in hotels)
                    {
                        HotelStay _hotelStay = new HotelStay();
                        _hotelStay.SourceId = Convert.ToInt32(HotelSource.Lorvemex);

                        _hotelStay.BasicPropertyInfo = new BasicPropertyInfoType();
                        _hotelStay.BasicPropertyInfo.HotelCode = hotel["Info"].Attributes["HotelCode"].Value;

                        HotelProperty.GetCommonHotelInfo(_searchRequest.dsHotelData, "Lorvemex", ref response, ref _hotelStay);

                        // The meal filter is appended to the code as '|meal', matching the
                        // optional part 2 that GetRoomRS reads as its meal filter.
                        _hotelStay.BasicPropertyInfo.HotelCode += ((!string.IsNullOrEmpty(_searchRequest.Request.MealType)) ? "|" + _searchRequest.Request.MealType : "");

                        // Name and rating from the reply fill only the fields that
                        // GetCommonHotelInfo left empty, so static data wins when present.
                        n = hotel["Info"].Attributes["HotelName"];
                        if (n != null && string.IsNullOrEmpty(_hotelStay.BasicPropertyInfo.HotelName))
                        {
                            _hotelStay.BasicPropertyInfo.HotelName = n.Value;
                        }

                        n = hotel["Info"].Attributes["Rating"];
                        if (n != null && string.IsNullOrEmpty(_hotelStay.BasicPropertyInfo.StarRating))
                        {
                            // Stars are removed before mapping, for example '4*' becomes '4'. A
                            // new rating is appended to the comma list in
                            // response.Filter.HotelRating so the filter offers it.
                            _hotelStay.BasicPropertyInfo.StarRating = HotelProperty.GetStarRating(n.Value.Replace("*", ""));
                            if (response.Filter.HotelRating == null || !response.Filter.HotelRating.Contains(_hotelStay.BasicPropertyInfo.StarRating))
                                response.Filter.HotelRating += (!string.IsNullOrEmpty(response.Filter.HotelRating) ? "," : "") + _hotelStay.BasicPropertyInfo.StarRating;
                        }
                        // Per-hotel accumulators are reset so values from the previous hotel do
                        // not leak into this one.
                        hSearchAmount = 0; RoomAmount = decimal.Zero; roomSeq = 1; rateAmount = string.Empty; mealType = string.Empty; basisType = string.Empty;
                        DateTime cancellationTime = default(DateTime);
                        // roomMatched[k] records that room k+1 got at least one rate that passed
                        // the meal filter. The meal-filter check below drops a hotel where any
                        // entry is false.
                        bool[] roomMatched = new bool[_searchRequest.Request.Rooms.Count()];
                        // One pass per requested room. roomSeq is the 1-based room number and
                        // stays equal to i+1 until the loop breaks.
                        for (var i = 0; i < _searchRequest.Request.Rooms.Count(); i++)
                        {
                            // Supplier rooms whose RPH attribute contains this room number. One
                            // supplier room may serve several requested rooms; for example, RPH
                            // '1,2' is picked for both room 1 and room 2.
                            List<XmlNode> rooms = hotel.SelectNodes("Rooms/Room").Cast<XmlNode>().Where(node => node.Attributes["RPH"].InnerText.Contains(roomSeq.ToString())).ToList();
                            RoomAmount = decimal.Zero;
                            DateTime roomCancellationTime = default(DateTime);
                            foreach (var room in rooms)
                            {
                                foreach (XmlNode roomRate in room.SelectNodes("RoomRates/RoomRate"))
                                {
                                    // The raw MealPlan code goes through MealInfo to get text,
                                    // then through the board-basis mapper. An unknown code maps
                                    // from an empty string.
                                    mealType = HotelBookingEngine.MapHotelBoardBasis.GetMappedBoardBasis(MealInfo(roomRate.Attributes["MealPlan"].InnerText.ToUpper()).ToUpper());

                                    // With no meal filter every rate counts. Otherwise the mapped
                                    // basis must equal one of the comma-separated requested meals,
                                    // with both sides in upper case.
                                    if (string.IsNullOrEmpty(_searchRequest.Request.MealType) || _searchRequest.Request.MealType.ToUpper().Split(',').Contains(mealType))
                                    {
                                        #region filter

                                        // The meal is added to the response-wide meal filter and
                                        // to this hotel's meal list without duplicating entries
                                        // already present.
                                        if (!response.Filter.Meals.Contains(mealType))
                                            response.Filter.Meals += (!string.IsNullOrEmpty(response.Filter.Meals) ? "," : "") + mealType;

                                        if (_hotelStay.BasicPropertyInfo.Meals == null || !_hotelStay.BasicPropertyInfo.Meals.Contains(mealType))
                                            _hotelStay.BasicPropertyInfo.Meals += (!string.IsNullOrEmpty(_hotelStay.BasicPropertyInfo.Meals) ? "," : "") + mealType;


                                        #endregion filter

                                        // The rate's price in the supplier currency. It is read as
                                        // text and converted with Convert.ToDecimal for the
                                        // comparison below.
                                        rateAmount = roomRate.SelectSingleNode("Total/@Amount").InnerText;

                                        // Keeps the cheapest eligible rate for this room. The
                                        // first eligible rate, or any cheaper one, replaces the
                                        // pick along with its cancellation time; for example,
                                        // rates 120, 95 and 110 leave RoomAmount at 95.
                                        if (RoomAmount == 0 || RoomAmount > Convert.ToDecimal(rateAmount))
                                        {
                                            // A refundable rate (NonRefundable '0') becomes
                                            // free-cancel until arrival minus the first penalty's
                                            // Deadline Units in days; for example, arrival on the
                                            // 10th with Units 3 gives the 7th. A non-refundable
                                            // rate uses the current time.
                                            if (roomRate.SelectSingleNode("CancelPenalties/@NonRefundable").Value == "0")
                                                roomCancellationTime = _searchRequest.Request.StayDateRange.Start.AddDays(-int.Parse(roomRate.SelectNodes("CancelPenalties/CancelPenalty/Deadline/@Units")[0].Value));
                                            else
                                                roomCancellationTime = System.DateTime.Now;
                                            // basisType maps the raw MealPlan code directly,
                                            // unlike mealType, which maps MealInfo's text. It
                                            // feeds the hotel's BedType list.
                                            basisType = HotelBookingEngine.MapHotelBoardBasis.GetMappedBoardBasis(roomRate.Attributes["MealPlan"].InnerText);
                                            if (_hotelStay.BasicPropertyInfo.BedType == null || !_hotelStay.BasicPropertyInfo.BedType.Contains(basisType))
                                                _hotelStay.BasicPropertyInfo.BedType += (!string.IsNullOrEmpty(_hotelStay.BasicPropertyInfo.BedType) ? "," : "") + basisType;
                                            RoomAmount = Math.Round(Convert.ToDecimal(rateAmount), 2);
                                            roomMatched[roomSeq - 1] = true;
                                        }
                                    }
                                }
                            }
                            // The stay's cancellation time is the earliest across its priced
                            // rooms, so the whole stay is free to cancel only until the first
                            // room's deadline.
                            if (RoomAmount > 0 && (cancellationTime == default(DateTime) || roomCancellationTime < cancellationTime))
                                cancellationTime = roomCancellationTime;
                            roomSeq++;
                            // A room with no eligible rate zeroes the total and stops the room
                            // loop, which excludes the hotel in the check below.
                            if (RoomAmount > 0)
                                hSearchAmount += RoomAmount;
                            else
                            {
                                hSearchAmount = 0;
                                break;
                            }


                            if (_hotelStay.BasicPropertyInfo.BedType == null || !_hotelStay.BasicPropertyInfo.BedType.Contains(basisType))
                                _hotelStay.BasicPropertyInfo.BedType += (!string.IsNullOrEmpty(_hotelStay.BasicPropertyInfo.BedType) ? "," : "") + basisType;
                        }
                        // Positive only when every requested room was priced, because any unpriced
                        // room zeroes the total and breaks out of the loop.
                        if (hSearchAmount > 0)
                        {
                            // The cancellation text combines the earliest room deadline with the
                            // agent's prepayment deadline.
                            _hotelStay.BasicPropertyInfo.CnxPolicy = CancelPolicy.getCnxPolicy(cancellationTime, _searchRequest.Agent.PrePaymentDeadline);
                            ParseCount = ParseCount + 1;
                            // Example: rooms at 95.00 and 110.50 add to 205.50 GBP; with a factor
                            // of 1.2 the stay total is 246.60.
                            _hotelStay.TotalAmount = Math.Round(hSearchAmount * ConversionRate, 2);
                            // With a meal filter, the hotel is added only when roomMatched is true
                            // for every requested room.
                            if (!string.IsNullOrEmpty(_searchRequest.Request.MealType))
                            {
                                List<bool> chkRoomCondition = roomMatched.Where(o => o == false).ToList();
                                if (chkRoomCondition.Count() > 0)
                                {
                                    continue;
                                }
                                response.HotelStays.Add(_hotelStay);
                            }
                            else
                            {
                                response.HotelStays.Add(_hotelStay);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "Lorvemex", false, "", "");
            }
        }
        #endregion

        #region Price

        /// <summary>
        /// Builds a HotelRoomRS for the hotel named in hotelId from an availability reply and
        /// returns it serialized. It returns empty when the hotel is absent or parsing throws.
        /// hotelId splits on '|': part 0 loads static data, part 1 must equal the reply's
        /// HotelCode, and part 2, when present and non-empty, filters meals. For example,
        /// 'G7|H22|BB' means static id G7, code H22 and meal BB.
        /// </summary>
        private string GetRoomRS(string pPriceRS, string hotelId)
        {
            string Price = string.Empty;
            try
            {
                var values = hotelId.Split('|');
                var mealType = string.Empty;
                if (hotelId.Split('|').Count() > 2)
                {
                    mealType = !string.IsNullOrEmpty(hotelId.Split('|')[2]) ? hotelId.Split('|')[2] : "";
                }
                HotelRoomRS AbreRS = new HotelRoomRS();
                List<RoomsType> lstRoomType = new List<RoomsType>();
                List<HotelRoomRS> lstHotelRS = new List<HotelRoomRS>();
                List<RoomsType> lstRoomTypeFiltered = new List<RoomsType>();
                List<RoomsType> lstRoomTypeFiltered_Modified = new List<RoomsType>();
                XmlDocument doc = new XmlDocument();
                // Removing the default namespace is what lets the unprefixed XPath below match.
                // GetSupplierRS has already removed the double-quoted declaration from raw
                // replies.
                doc.LoadXml(pPriceRS.Replace("<?xml version='1.0' encoding='utf-8'?>", "").Replace("xmlns=\"http://parsec.es/hotelapi/OTA2014Compact\"", ""));

                AbreRS.EchoToken = _searchRequest.EchoToken;
                AbreRS.TransactionIdentifier = traceid;
                AbreRS.TimeStamp = System.DateTime.Now;
                AbreRS.SourceId = Convert.ToInt32(HotelSource.Lorvemex);

                Request hRequest = _searchRequest.Request;
                BasicAmenity ba = new BasicAmenity();
                string others = string.Empty;

                // Same currency rule as in search: the GBP factor is used only when the supplier
                // priced in GBP on the user's behalf.
                if (_searchRequest.GeneralInfo.RequestedCurrency != "GBP" && _searchRequest.GeneralInfo.RequestedCurrency != "USD" && _searchRequest.GeneralInfo.RequestedCurrency != "EUR")
                    ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;


                // Checks whether any hotel info exists at all; if none does, the method returns an
                // empty string.
                XmlNode firstHotelInfo = doc.SelectSingleNode("//OTA_HotelAvailRS/Hotels/Hotel/Info");
                if (firstHotelInfo != null)
                {
                    XmlNodeList hotels = doc.SelectNodes("//OTA_HotelAvailRS/Hotels/Hotel");
                    foreach (XmlNode hotel in hotels)
                    {
                        // Only the hotel whose code equals part 1 of hotelId is built. Other
                        // hotels in a saved multi-hotel reply are skipped.
                        if (hotel["Info"].Attributes["HotelCode"].InnerText == values[1])
                        {
                            AbreRS.HotelCode = hotel["Info"].Attributes["HotelCode"].Value;

                            HotelStaticData hsd = new HotelStaticData();
                            hsd.GTHotelId = values[0];
                            // Static data is reloaded by the part-0 id and overwrites dsHotelData
                            // on the request. GetSearchRS reloads by country only when this field
                            // is null.
                            _searchRequest.dsHotelData = hsd.GetHotelDetailByGTHotelId();

                            if (_searchRequest.dsHotelData != null)
                                HotelProperty.GetHotelData(ref AbreRS, _searchRequest.dsHotelData, ref ba, ref others);

                            XmlNode n = hotel["Info"].Attributes["HotelName"];
                            // Reply values fill only the fields that GetHotelData left empty, so
                            // static data takes priority.
                            if (n != null && string.IsNullOrEmpty(AbreRS.HotelName))
                            {
                                AbreRS.HotelName = n.Value;
                            }
                            n = hotel["Info"].Attributes["Rating"];
                            if (n != null && string.IsNullOrEmpty(AbreRS.StarRating))
                            {
                                AbreRS.StarRating = HotelProperty.GetStarRating(n.Value.Replace("*", ""));
                            }

                            AbreRS.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                            AbreRS.CountryCode = _searchRequest.Request.HotelCity.CountryCode;

                            n = hotel.SelectSingleNode("Info/Address");
                            // The address block is read only when static data supplied no address;
                            // each sub-field is still filled only if it is empty.
                            if (n != null && string.IsNullOrEmpty(AbreRS.Address))
                            {
                                if (string.IsNullOrEmpty(AbreRS.Address))
                                    if (n.SelectSingleNode("AddressLine") != null)
                                        AbreRS.Address = hotel.SelectSingleNode("Info/Address/AddressLine").InnerText;

                                if (string.IsNullOrEmpty(AbreRS.CityName))
                                    if (n.SelectSingleNode("CityName") != null)
                                        AbreRS.CityName = n.SelectSingleNode("CityName").InnerText;

                                if (string.IsNullOrEmpty(AbreRS.CountryName))
                                    if (n.SelectSingleNode("CountryName") != null)
                                        AbreRS.CountryName = n.SelectSingleNode("CountryName").InnerText;

                                if (n.SelectSingleNode("PostalCode") != null)
                                    AbreRS.PostCode = n.SelectSingleNode("PostalCode").InnerText;
                            }
                            // City details from the request are applied after the reply's address
                            // fields.
                            HotelProperty.GetCityInfo(ref AbreRS, _searchRequest.Request.HotelCity);

                            n = hotel.SelectSingleNode("Info/Contacts");
                            if (n != null && string.IsNullOrEmpty(AbreRS.PhoneNo))
                            {
                                if (n.Attributes["Phone"] != null)
                                    AbreRS.PhoneNo = n.Attributes["Phone"].Value;
                                if (n.Attributes["Fax"] != null)
                                    AbreRS.FaxNo = n.Attributes["Fax"].Value;
                            }

                            n = hotel.SelectSingleNode("Info/Policy");
                            if (n != null && string.IsNullOrEmpty(AbreRS.CheckInTime))
                            {
                                if (n.Attributes["CheckInTime"] != null)
                                    AbreRS.CheckInTime = n.Attributes["CheckInTime"].Value;
                                if (n.Attributes["CheckOutTime"] != null)
                                    AbreRS.CheckOutTime = n.Attributes["CheckOutTime"].Value;
                            } 

                            // Adds every priced room combination for this hotel, with amenities
                            // passed through by ref.
                            lstRoomType.AddRange(GetRoomCombination(hotel, values[1], ref ba, ref others, mealType, AbreRS.SourceId));

                            // Keeps one option per distinct TotalPrice, the first in list order;
                            // for example, two combinations both at 250.00 leave only the first.
                            lstRoomType = lstRoomType.GroupBy(o => new { o.TotalPrice }).Select(p => p.FirstOrDefault()).Distinct().ToList();

                            AbreRS.RoomTypes = lstRoomType.ToArray();
                            Price = Common.Serialize(AbreRS);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Room.ToString(), ex.Message, ex.ToString(), "Lorvemex", false, "", "");
            }
            return Price;
        }

        /// <summary>
        /// GetRoomCombination
        /// </summary>
        /// <param name="hotel"></param>
        /// <param name="hotelId"></param>
        /// <param name="roomAmenities"></param>
        /// <param name="otherAmenities"></param>
        /// <param name="meal"></param>
        /// <param name="SourceId"></param>
        /// <returns></returns>
        private List<RoomsType> GetRoomCombination(XmlNode hotel, string hotelId, ref BasicAmenity RoomAmenities, ref string OtherAmenities, string meal, int SourceId)
        {
            // Turns one hotel node into bookable options. It copies each rate once per room number
            // in its RPH and groups the copies by requested room. It then takes the cartesian
            // product for one to four rooms and caps the result at 200 combinations. For each
            // combination it builds a RoomsType with joined names and codes, a summed price and a
            // cancellation schedule merged across rooms.
            List<string> roomd = new List<string>();
            List<string> mealp = new List<string>();
            List<RoomsType> lstRooms = new List<RoomsType>();

            SerializeDeserialize<Hotel> ds = new SerializeDeserialize<Hotel>();
            // The node is deserialized into typed Hotel objects, so this method reads properties
            // instead of running XPath.
            Hotel h = ds.DeserializeData(hotel.OuterXml);

            RoomStayCandidatesType[] rooms = _searchRequest.Request.Rooms;

            List<RoomRate> roomRatesList = new List<RoomRate>();
            foreach (Room r in h.Rooms.Room)
                foreach (RoomRate rr in r.RoomRates.RoomRate)
                {
                    // A rate serving several rooms, for example RPH '1,3', is copied once per room
                    // number so each room's list can include it. A room with an empty RPH
                    // contributes no rates.
                    if (!string.IsNullOrEmpty(r.RPH))
                    {
                        for (int i = 0; i < r.RPH.Split(',').Count(); i++)
                        {
                            RoomRate rate = new RoomRate();
                            rate.RPH = r.RPH.Split(',')[i];
                            rate.Name = r.RoomType.Name;
                            rate.BookingCode = rr.BookingCode;
                            rate.CancelPenalties = rr.CancelPenalties;
                            rate.MealPlan = rr.MealPlan;
                            rate.Total = rr.Total;
                            if (!string.IsNullOrEmpty(meal))
                            {
                                // The meal filter compares text: '&' becomes 'AND', and MealInfo's
                                // text must appear inside the filter. For example, 'Bed &
                                // Breakfast' becomes 'BED AND BREAKFAST', which contains 'BED AND
                                // BREAKFAST'. An unknown MealPlan yields '', which every filter
                                // contains.
                                if (meal.ToUpper().Replace("&", "AND").Contains(MealInfo(rr.MealPlan).ToUpper()))
                                    roomRatesList.Add(rate);
                            }
                            else
                            {
                                roomRatesList.Add(rate);
                            }
                        }
                    }
                }
            int roomCount = 1;

            List<List<RoomRate>> SeparateRoomList = new List<List<RoomRate>>();
            foreach (RoomStayCandidatesType r in rooms)
            {
                // Rates are sorted by ascending total and split by room number 1..n. Each per-room
                // list therefore starts with its cheapest rate, and the product below starts with
                // the combination of cheapest rates.
                var list = roomRatesList.OrderBy(o => Convert.ToDecimal(o.Total.Amount)).ToList();
                var FilteredRoomRateList = list.Where(y => Convert.ToInt32(y.RPH) == roomCount).ToList();
                roomCount++;
                SeparateRoomList.Add(FilteredRoomRateList);
            }

            // Each size branch replaces the per-room lists with one list per combination, in room
            // order. Request sizes outside 1-4 leave the per-room lists as they are.
            if (rooms.Length == 1)
            {
                var roomCombinations = SeparateRoomList[0].AsEnumerable().Select(dt1 => new
                {
                    dt1,
                }).ToList();
                SeparateRoomList.Clear();

                foreach (var item in roomCombinations)
                {
                    List<RoomRate> dt = new List<RoomRate>();
                    dt.Add(item.dt1);

                    SeparateRoomList.Add(dt);
                }
            }

            // Example: room 1 rates [A,B] and room 2 rates [C] give the combinations [A,C] and
            // [B,C].
            if (rooms.Length == 2)
            {
                var roomCombinations = SeparateRoomList[0].AsEnumerable().SelectMany(dt1 => SeparateRoomList[1].AsEnumerable(), (dt1, dt2) => new
                {
                    dt1,
                    dt2
                }).ToList();
                SeparateRoomList.Clear();

                foreach (var item in roomCombinations)
                {
                    List<RoomRate> dt = new List<RoomRate>();
                    dt.Add(item.dt1);
                    dt.Add(item.dt2);

                    SeparateRoomList.Add(dt);
                }
            }

            if (rooms.Length == 3)
            {
                var roomCombinations = SeparateRoomList[0].AsEnumerable().SelectMany(dt1 => SeparateRoomList[1].AsEnumerable(), (dt1, dt2) => new
                {
                    dt1,
                    dt2
                }).SelectMany(a => SeparateRoomList[2].AsEnumerable(), (a, dt3) => new
                {
                    a.dt1,
                    a.dt2,
                    dt3
                }).ToList();
                SeparateRoomList.Clear();

                foreach (var item in roomCombinations)
                {
                    List<RoomRate> dt = new List<RoomRate>();
                    dt.Add(item.dt1);
                    dt.Add(item.dt2);
                    dt.Add(item.dt3);

                    SeparateRoomList.Add(dt);
                }
            }

            if (rooms.Length == 4)
            {
                var roomCombinations = SeparateRoomList[0].AsEnumerable()
                            .SelectMany(RM1 => SeparateRoomList[1].AsEnumerable(), (RM1, RM2) => new { RM1, RM2 })
                            .SelectMany(a => SeparateRoomList[2].AsEnumerable(), (a, RM3) => new { a, RM3 })
                            .SelectMany(a => SeparateRoomList[3].AsEnumerable(), (a, RM4) => new { a.a.RM1, a.a.RM2, a.RM3, RM4 })
                            .ToList();
                SeparateRoomList.Clear();
                foreach (var item in roomCombinations)
                {
                    List<RoomRate> dt = new List<RoomRate>();
                    dt.Add(item.RM1);
                    dt.Add(item.RM2);
                    dt.Add(item.RM3);
                    dt.Add(item.RM4);
                    SeparateRoomList.Add(dt);
                }
            }

            // Take(200) bounds the work that follows, keeping the first 200 combinations in the
            // product's order.
            SeparateRoomList = SeparateRoomList.Distinct().Take(200).ToList();

            decimal RoomTotalPrice = 0;
            int RoomPrice_Compare_Count = 0;
            foreach (List<RoomRate> lstRate in SeparateRoomList)
            {
                RoomsType roomtype = new RoomsType();
                // Per-combination totals restart from zero; the cancellation list is also rebuilt
                // for each combination.
                RoomTotalPrice = decimal.Zero;
                RoomPrice_Compare_Count = 0;
                string amountDetail = string.Empty;
                List<CommonCancelPolicy> CancelationPolicyList = new List<CommonCancelPolicy>();
                foreach (RoomRate RR in lstRate)
                {
                    // Per-room parts are joined with '^' for names and booking codes and with ','
                    // for board bases. The '^' order matches room order, which GetBookingRQ relies
                    // on when it splits RoomTypeCode on '^' and takes index i for room i.
                    roomtype.RoomType += (string.IsNullOrEmpty(roomtype.RoomType) ? "" : "^") + RR.Name;
                    if (string.IsNullOrEmpty(roomtype.Offer) || !roomtype.Offer.Contains("offer"))
                        roomtype.Offer += (string.IsNullOrEmpty(roomtype.Offer) ? "" : "<br/>") + RR.Special;
                    roomtype.BoardBasis += (string.IsNullOrEmpty(roomtype.BoardBasis) ? "" : ",") + MealInfo(RR.MealPlan);
                    roomtype.RoomTypeCode += (!string.IsNullOrEmpty(roomtype.RoomTypeCode) ? "^" : "") + RR.BookingCode;
                    // The price is summed in the supplier currency. It is converted only after
                    // being encoded into RoomTypeCode below.
                    roomtype.TotalPrice += Math.Round((RR.Total.Amount != null ? Convert.ToDecimal(RR.Total.Amount) : 12m), 2);
                    int RateCount = 0;
                    List<CancelPenaltyType> cancelPenaltyList = new List<CancelPenaltyType>();
                    CancelPenaltiesType cancelPolicies = new CancelPenaltiesType();
                    string CancellationDateInfo = string.Empty;
                    // Each supplier penalty adds a CommonCancelPolicy. Start is arrival minus the
                    // deadline days minus the agent's prepayment days, but not before today; End
                    // is arrival minus the prepayment days; Amount is the converted charge. For
                    // example, arrival on the 20th with Units 5 and prepayment 2 gives Start 13th
                    // and End 18th.
                    if (RR.CancelPenalties.CancelPenalty != null && RR.CancelPenalties.CancelPenalty.Count > 0)
                    {
                        int CancelPenalty_Count = 0;
                        foreach (var cp in RR.CancelPenalties.CancelPenalty)
                        {
                            CommonCancelPolicy ccp = new CommonCancelPolicy();
                            CancelPenaltyType cpt = new CancelPenaltyType();
                            cpt.AmountPercent = new AmountPercentType();
                            if (CancelPenalty_Count == 0)
                            {
                                amountDetail = amountDetail + "Room" + RoomPrice_Compare_Count + " " + (_searchRequest.Request.StayDateRange.Start.AddDays(-Convert.ToInt32(cp.Deadline.Units)).AddDays(-_searchRequest.Agent.PrePaymentDeadline)).ToString("dd/MM/yyyy") + " Amount " + Math.Round(Convert.ToDecimal(cp.Charge.Amount.ToString()) * ConversionRate, 2).ToString() + " ";
                            }
                            cpt.AmountPercent.BasisType=AmountPercentTypeBasisType.DayRates;
                            cpt.AmountPercent.Amount = Math.Round(Convert.ToDecimal(cp.Charge.Amount.ToString()) * ConversionRate, 2);
                            ccp.Amount = Math.Round(Convert.ToDecimal(cp.Charge.Amount.ToString()) * ConversionRate, 2);
                            ccp.End = _searchRequest.Request.StayDateRange.Start.AddDays(-_searchRequest.Agent.PrePaymentDeadline);
                            ccp.Start = (_searchRequest.Request.StayDateRange.Start.AddDays(-Convert.ToInt32(cp.Deadline.Units)).AddDays(-_searchRequest.Agent.PrePaymentDeadline)) >= System.DateTime.Now.Date ? _searchRequest.Request.StayDateRange.Start.AddDays(-Convert.ToInt32(cp.Deadline.Units)).AddDays(-_searchRequest.Agent.PrePaymentDeadline) : System.DateTime.Now.Date;
                            ccp.Room = RoomPrice_Compare_Count + "";
                            CancelationPolicyList.Add(ccp);

                            // The penalty window ends the day before the supplier deadline; for
                            // example, arrival on the 20th with Units 5 gives a deadline on the
                            // 15th and penaltyEnd on the 14th. Both dates go to
                            // getCancelPolicyDeadLine.
                            DateTime penaltyEnd = _searchRequest.Request.StayDateRange.Start;
                            if (cp.Deadline.Units != null)
                                penaltyEnd = _searchRequest.Request.StayDateRange.Start.AddDays(-Convert.ToInt32(cp.Deadline.Units)).AddDays(-1);
                            if (string.IsNullOrEmpty(CancellationDateInfo))
                                CancellationDateInfo = _searchRequest.Request.StayDateRange.Start.AddDays(-Convert.ToInt32(cp.Deadline.Units)).ToString();
                            CancelPolicy.getCancelPolicyDeadLine(ref cpt, _searchRequest.Agent, _searchRequest.Request.StayDateRange.Start.AddDays(-Convert.ToInt32(cp.Deadline.Units)), penaltyEnd, traceid, "Lorvemex", ref cancelPenaltyList);
                            // Rebuilt from the growing list after each penalty, so it holds every
                            // penalty of this room so far.
                            cancelPolicies.CancelPenalties = cancelPenaltyList.ToArray<CancelPenaltyType>();
                            RateCount++;
                        }
                    }
                    else
                    {
                        // With no penalties, the room's full converted price counts as a penalty
                        // from now until arrival, and the per-room policy falls back to
                        // getDefaultCancelPolicy.
                        CommonCancelPolicy ccp = new CommonCancelPolicy();
                        ccp.Amount = Math.Round((RR.Total.Amount != null ? Convert.ToDecimal(RR.Total.Amount) : 12m) * ConversionRate, 2);
                        ccp.End = _searchRequest.Request.StayDateRange.Start;
                        ccp.Start = System.DateTime.Now;
                        ccp.Room = RoomPrice_Compare_Count + "";
                        CancelationPolicyList.Add(ccp);
                        CancelPolicy.getDefaultCancelPolicy(ref cancelPolicies, _searchRequest.Request.StayDateRange.End);
                    }

                    // Replaces the previous room's penalties. This value is later overwritten by
                    // the merged schedule built below.
                    if (roomtype.CancelPolicies != null && roomtype.CancelPolicies.CancelPenalties.Length > 0)
                        roomtype.CancelPolicies.CancelPenalties = cancelPolicies.CancelPenalties.ToArray();
                    else
                        roomtype.CancelPolicies = cancelPolicies;
                }
                if (_searchRequest.Request.Rooms.Count() >= 1)
                {

                    // The per-room name and basis lists are collapsed by GetHotelRoomInfo.
                    // FilterMealType is set only when every room's basis contains the first room's
                    // basis.
                    List<string> rType = roomtype.RoomType.Split('^').ToList();
                    List<string> bType = roomtype.BoardBasis.Split(',').ToList();

                    if (bType.All(x => x.Contains(roomtype.BoardBasis.Split(',')[0])))
                        roomtype.FilterMealType = MapHotelBoardBasis.GetMappedBoardBasis(roomtype.BoardBasis.Split(',')[0].ToUpper());

                    roomtype.RoomType = HotelRoomsInfo.GetHotelRoomInfo(rType);
                    roomtype.BoardBasis = HotelRoomsInfo.GetHotelRoomInfo(bType);
                }
                roomtype.RoomAmenities = RoomAmenities;

                roomtype.OtherFacilities = OtherAmenities;

                // Policies already in force today with a non-zero charge. Any entry here makes the
                // combination non-refundable below.
                List<CommonCancelPolicy> getRoomCancelPolicy_List = CancelationPolicyList.Where(o => o.Start.Date <= DateTime.Now.Date && o.Amount != 0).ToList();
                List<CancelPenaltyType> cancelPenaltyList_Details = new List<CancelPenaltyType>();
                List<CommonCancelPolicy> getRoomCancelPolicy_List_Modified = new List<CommonCancelPolicy>();

                // Each distinct Start_End pair across rooms is a candidate period of the merged
                // schedule.
                List<string> DateList = new List<string>();
                for (int cpl = 0; cpl < CancelationPolicyList.Count; cpl++)
                {
                    string Date = CancelationPolicyList[cpl].Start.Date.ToString() + "_" + CancelationPolicyList[cpl].End.Date.ToString();
                    DateList.Add(Date);
                }
                // When nothing is in force yet, a zero-charge period runs from today to the day
                // before the earliest start; for example, with the earliest start on the 13th, the
                // free window ends on the 12th. The list is non-empty because every rate adds at
                // least one policy.
                if (getRoomCancelPolicy_List.Count == 0)
                {
                    List<DateTime> lstDates = CancelationPolicyList.OrderBy(i => i.Start).Select(o => o.Start).Distinct().ToList();
                    if (lstDates[0].Date > DateTime.Now.Date)
                    {
                        CancelPenaltyType tempCPT = new CancelPenaltyType();
                        AmountPercentType tempAPT = new AmountPercentType();
                        tempAPT.Amount = 0;
                        tempAPT.BasisType = AmountPercentTypeBasisType.DayRates;
                        tempCPT.AmountPercent = tempAPT;
                        tempCPT.Start = System.DateTime.Now.Date;
                        tempCPT.End = lstDates[0].Date.AddDays(-1);
                        cancelPenaltyList_Details.Add(tempCPT);
                    }
                }

                DateList = DateList.Distinct().ToList();
                for (int i = 0; i < DateList.Count(); i++)
                {
                    // A window becomes a period only when the number of policies covering it
                    // (starting no later and ending no earlier) equals the room count, and its
                    // amount is their sum. For example, two rooms that both cover the 13th to the
                    // 18th with charges of 50 and 70 give one period at 120.
                    getRoomCancelPolicy_List_Modified = CancelationPolicyList.Where(o => o.Start.Date <= Convert.ToDateTime(DateList[i].Split('_')[0]).Date && o.End.Date >= Convert.ToDateTime(DateList[i].Split('_')[1]).Date).ToList();
                    if (rooms.Length == getRoomCancelPolicy_List_Modified.Count())
                    {
                        CancelPenaltyType tempCPT = new CancelPenaltyType();
                        AmountPercentType tempAPT = new AmountPercentType();
                        tempAPT.Amount = getRoomCancelPolicy_List_Modified.Sum(o => o.Amount);
                        tempAPT.BasisType = AmountPercentTypeBasisType.DayRates;
                        tempCPT.AmountPercent = tempAPT;
                        tempCPT.Start = Convert.ToDateTime(DateList[i].Split('_')[0]).Date;
                        tempCPT.End = Convert.ToDateTime(DateList[i].Split('_')[1]).Date;
                        cancelPenaltyList_Details.Add(tempCPT);
                    }
                }

                // Periods are ordered by start date, so the free window, when present, comes
                // first.
                cancelPenaltyList_Details = cancelPenaltyList_Details.OrderBy(o => o.Start).Distinct().ToList();

                amountDetail = string.Empty;

                for (int i = 0; i < cancelPenaltyList_Details.Count; i++)
                {
                    // When a charge is already in force and exactly one period exists, that period
                    // is restated from today, with its end taken from the first collected date
                    // window.
                    if (getRoomCancelPolicy_List.Count > 0 && cancelPenaltyList_Details.Count() == 1)
                    {
                        CancelPenaltyType tempCPT = new CancelPenaltyType();
                        AmountPercentType tempAPT = new AmountPercentType();
                        tempAPT.Amount = cancelPenaltyList_Details[0].AmountPercent.Amount;
                        tempAPT.BasisType = AmountPercentTypeBasisType.DayRates;
                        tempCPT.AmountPercent = tempAPT;
                        tempCPT.Start = System.DateTime.Now.Date;
                        tempCPT.End = Convert.ToDateTime(DateList[i].Split('_')[1]);
                        cancelPenaltyList_Details.Clear();
                        cancelPenaltyList_Details.Add(tempCPT);

                    }



                    amountDetail = amountDetail + " " + cancelPenaltyList_Details[i].Start.Date.ToString("dd/MM/yyyy") + " - " + cancelPenaltyList_Details[i].End.Date.ToString("dd/MM/yyyy") + " - " + cancelPenaltyList_Details[i].AmountPercent.Amount.ToString() + " ";


                }

                var CancellationDate = default(DateTime);
                // A charge in force today makes the combination non-refundable with today's date.
                // Otherwise it is free to cancel until the earliest policy start, and that date
                // also goes into the encoded info.
                if (getRoomCancelPolicy_List.Count() > 0)
                {
                    roomtype.CnxPolicy = "Non Refundable";
                    CancellationDate = DateTime.Now.Date;
                }
                else
                {
                    List<DateTime> lstDates = CancelationPolicyList.OrderBy(i => i.Start).Select(o => o.Start).Distinct().ToList();
                    CancellationDate = lstDates[0];
                    roomtype.CnxPolicy = "Free CXL until " + lstDates[0].ToString("dd/MM/yyyy");
                }

                // Encodes the total before conversion, the first rate's currency and the
                // cancellation date, then appends '|SourceId|encoded' to the '^'-joined codes. For
                // example, 'BC1^BC2' becomes 'BC1^BC2|<source>|<encoded>'. GetBookingRQ cuts each
                // '^' part at its first '|', so the suffix, which sits on the last code, is
                // dropped there.
                string infoMaster = "|" + EncryptInfo(Convert.ToString(roomtype.TotalPrice), lstRate[0].Total.Currency, CancellationDate);
                roomtype.RoomTypeCode += "|" + SourceId + infoMaster;

                // Conversion happens only now, after encoding, so the encoded total stays in the
                // supplier currency.
                roomtype.TotalPrice = Math.Round(roomtype.TotalPrice * ConversionRate, 2);

                CancelPenaltiesType repeatcpt = new CancelPenaltiesType();
                if (cancelPenaltyList_Details != null && cancelPenaltyList_Details.Count > 0)
                {
                    // Zero-amount periods, including the free window, are removed from the
                    // published penalties, and the free period shows through CnxPolicy instead.
                    cancelPenaltyList_Details = cancelPenaltyList_Details.Where(o => o.AmountPercent.Amount != 0).ToList();

                    repeatcpt.CancelPenalties = cancelPenaltyList_Details.ToArray();
                    
                }
                else
                    CancelPolicy.getDefaultCancelPolicy(ref repeatcpt, _searchRequest.Request.StayDateRange.End);

                if (roomtype.CancelPolicies != null && roomtype.CancelPolicies.CancelPenalties.Length > 0)
                    roomtype.CancelPolicies.CancelPenalties = repeatcpt.CancelPenalties.ToArray();
                else
                    roomtype.CancelPolicies = repeatcpt;
                lstRooms.Add(roomtype);

            }
            // Same one-option-per-price rule as GetRoomRS, applied here across this hotel's
            // combinations.
            lstRooms = lstRooms.GroupBy(o => new { o.TotalPrice }).Select(p => p.FirstOrDefault()).Distinct().ToList();
            return lstRooms;
        }
        #endregion

        #region Book

        /// <summary>
        /// Serivce for Hotel booking.
        /// </summary>
        /// <param name="BookRequest"></param>
        /// <returns></returns>
        public string Book(HotelBookRQ BookRequest)
        {
            // Books the rooms chosen through Price and returns the serialized HotelBookRS, or an
            // empty string when no reply was parsed. The supplier is called only when the request
            // was built and the IsBookingLive app setting equals '1'; otherwise the failure branch
            // writes its log rows.
            string strResponse = string.Empty;
            bool status = false;
            if (getCredentials(BookRequest.AgentSupplierMapping))
            {
                // ConversionRate is set here because Book does not pass through search parsing.
                // GetBookingRS uses it to convert cancellation charges.
                if (BookRequest.GeneralInfo.RequestedCurrency != "GBP" && BookRequest.GeneralInfo.RequestedCurrency != "USD" && BookRequest.GeneralInfo.RequestedCurrency != "EUR")
                    ConversionRate = BookRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;
                string bookingRQ = string.Empty, bookingRS = string.Empty;
                traceid = BookRequest.TraceId;
                try
                {
                    bookingRQ = GetBookingRQ(BookRequest);
                    Audit.SaveXml("Lorvemex/Booking/RQ_" + traceid, bookingRQ);
                }
                catch (Exception ex)
                {
                    Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "Lorvemex Book:- error while generating book request: Exception- " + ex.Message, "", "", false);
                }
                // The && order matters: a missing request or a non-live setting stops the chain
                // before any network call.
                if (bookingRQ != string.Empty && ConfigurationManager.AppSettings["IsBookingLive"] == "1" && GetSupplierRS(bookingRQ, HotelActionURL + "hotelres", ref bookingRS))
                {
                    try
                    {
                        strResponse = GetBookingRS(bookingRS, BookRequest, ref status);
                        Audit.Add(traceid, EventType.Book.ToString(), "successfull supplier interation", string.Empty, "Lorvemex", true, bookingRQ, bookingRS);
                        // The booking row records status from GetBookingRS, which is true only
                        // when the reply's root parsed as a booking result and every step inside
                        // its inner try completed.
                        Audit.InsertBookingDetail(BookRequest.FileBookingId, BookRequest.TraceId, "Lorvemex", BookRequest.Agent.UserName, status.ToString(), bookingRQ, bookingRS, Common.Serialize(BookRequest), strResponse, "Lorvemex");
                    }
                    catch (Exception er)
                    {
                        Audit.Add(traceid, EventType.Book.ToString(), "exception while parsing response: Exception- " + er.Message, er.ToString(), "Lorvemex", false, bookingRQ, "");
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while parsing booking response: Exception - " + er.Message, er.ToString() + " | Request:-" + bookingRQ, "Lorvemex", false);
                    }
                }
                else
                {
                    Audit.Add(traceid, EventType.Book.ToString(), "exception while supplier booking interation", string.Empty, "Lorvemex", false, bookingRQ, bookingRS);
                    Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while supplier booking interation", "Request:-" + bookingRQ + " Response:-" + bookingRS, "Lorvemex", false);
                }
                // The reply is saved whenever credentials loaded, and is empty when no call was
                // made.
                Audit.SaveXml("Lorvemex/Booking/RS_" + traceid, bookingRS);


            }
            else
                Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "Credentials Not Found", "", "Lorvemex", false);
            return strResponse;
        }

        /// <summary>
        /// Builds the booking envelope with one Room per BookRequest.Rooms entry. The first adult
        /// of the first room is flagged LeadGuest. The ClientReference is a new Random value from
        /// 90000 to 99999, because Next excludes its upper bound.
        /// </summary>
        private string GetBookingRQ(HotelBookingEngine.HotelBookRQ BookRequest)
        {
            StringBuilder abreBookingRQ = new StringBuilder();
            abreBookingRQ.Append("<?xml version='1.0' encoding='utf-8'?>");
            abreBookingRQ.Append("<soap-env:Envelope xmlns:soap-env='http://schemas.xmlsoap.org/soap/envelope/'>");
            abreBookingRQ.Append("<soap-env:Header>");
            abreBookingRQ.Append("<wsse:Security xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>");
            abreBookingRQ.Append("<wsse:Username>" + _userName + "</wsse:Username>");
            abreBookingRQ.Append("<wsse:Password>" + _password + "</wsse:Password>");
            abreBookingRQ.Append("<Context>" + _lorvemexContext + "</Context>");
            abreBookingRQ.Append("</wsse:Security>");
            abreBookingRQ.Append("</soap-env:Header>");
            abreBookingRQ.Append("<soap-env:Body>");
            abreBookingRQ.Append("<OTA_HotelResRQ xmlns='http://parsec.es/hotelapi/OTA2014Compact' Transaction='Booking' DetailLevel='2'>");
            abreBookingRQ.Append("<UniqueID Type='ClientReference' ID='" + new Random().Next(90000, 100000) + "'/>");
            abreBookingRQ.Append("<HotelRes>");
            abreBookingRQ.Append("<Rooms>");
            for (int i = 0; i <= BookRequest.Rooms.Length - 1; i++)
            {
                abreBookingRQ.Append("<Room>");
                // Example: RoomTypeCode 'BC1^BC2|5|xyz' gives 'BC1' for room 0 and 'BC2' for room
                // 1. Fewer '^' parts than rooms throws, and Book logs the exception.
                abreBookingRQ.Append("<RoomRate BookingCode ='" + SecurityElement.Escape(BookRequest.Accommodation.RoomTypeCode.Split('^')[i].Split('|')[0]) + "'/>");
                abreBookingRQ.Append("<Guests>");
                for (int j = 0; j <= BookRequest.Rooms[i].Adults.Length - 1; j++)
                {
                    abreBookingRQ.Append("<Guest AgeCode='A' " + (i == 0 && j == 0 ? " LeadGuest='1'" : "") + ">");
                    abreBookingRQ.Append("<PersonName>");
                    // Titles are lowercased and stripped of dots before GetTitle; for example,
                    // 'Mrs.' becomes 'mrs', which maps to 'Mrs.'.
                    abreBookingRQ.Append("<NamePrefix>" + GetTitle(BookRequest.Rooms[i].Adults[j].Title.ToLower().Replace(".", ""))+ "</NamePrefix>");
                    abreBookingRQ.Append("<GivenName>" + SecurityElement.Escape(BookRequest.Rooms[i].Adults[j].FirstName) + "</GivenName>");
                    abreBookingRQ.Append("<Surname>" + SecurityElement.Escape(BookRequest.Rooms[i].Adults[j].LastName) + "</Surname>");
                    abreBookingRQ.Append("</PersonName>");
                    abreBookingRQ.Append("</Guest>");
                }
                if (BookRequest.Rooms[i].Childs != null && BookRequest.Rooms[i].Childs.Length > 0)
                {
                    for (int j = 0; j <= BookRequest.Rooms[i].Childs.Length - 1; j++)
                    {
                        // Child age is written as text and escaped like the names.
                        abreBookingRQ.Append("<Guest AgeCode='C' Age='" + SecurityElement.Escape(Convert.ToString(BookRequest.Rooms[i].Childs[j].Age)) + "'>");
                        abreBookingRQ.Append("<PersonName>");
                        abreBookingRQ.Append("<NamePrefix>" + GetTitle(BookRequest.Rooms[i].Childs[j].Title.ToLower().Replace(".", "")) + "</NamePrefix>");
                        abreBookingRQ.Append("<GivenName>" + SecurityElement.Escape(BookRequest.Rooms[i].Childs[j].FirstName) + "</GivenName>");
                        abreBookingRQ.Append("<Surname>" + SecurityElement.Escape(BookRequest.Rooms[i].Childs[j].LastName) + "</Surname>");
                        abreBookingRQ.Append("</PersonName>");
                        abreBookingRQ.Append("</Guest>");
                    }
                }
                abreBookingRQ.Append("</Guests>");
                abreBookingRQ.Append("</Room>");
            }
            abreBookingRQ.Append("</Rooms>");
            abreBookingRQ.Append("</HotelRes>");
            abreBookingRQ.Append("</OTA_HotelResRQ>");
            abreBookingRQ.Append("</soap-env:Body>");
            abreBookingRQ.Append("</soap-env:Envelope>");
            return abreBookingRQ.ToString();
        }

        /// <summary>
        /// Parses a booking reply into HotelBookRS. Status starts as 'Fail' and becomes 'Success',
        /// with status set to true, only after every step inside the inner try finishes. An empty
        /// reply or a different root still returns a serialized 'Fail' result that carries
        /// FileBookingId.
        /// </summary>
        private string GetBookingRS(string BookingRS, HotelBookingEngine.HotelBookRQ BookingRQ, ref bool status)
        {
            string strResponse = string.Empty;
            try
            {
                XmlDocument _XMLDoc = new XmlDocument();

                // Loading is skipped for an empty reply; the empty document then yields no root
                // node below.
                if (!string.IsNullOrEmpty(BookingRS))
                    _XMLDoc.LoadXml(BookingRS.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "").Replace("xmlns=\"http://parsec.es/hotelapi/OTA2014Compact\"", ""));

                HotelBookingEngine.HotelBookRS _hotelBookRS = new HotelBookingEngine.HotelBookRS();
                // The relative path means OTA_BookingInfoRS must be the document's root element
                // after stripping.
                XmlNode node = _XMLDoc.SelectSingleNode("OTA_BookingInfoRS");
                _hotelBookRS.Status = "Fail";
                _hotelBookRS.FileBookingId = BookingRQ.FileBookingId;
                if (node != null)
                {
                    try
                    {
                        XmlNodeList nodeList = _XMLDoc.SelectNodes("OTA_BookingInfoRS/ResGlobalInfo/ResIDs");
                        foreach (XmlNode nl in nodeList)
                        {
                            // Only ResIDs whose Type is 'Reservation' set SupplierRef.
                            if (nl.SelectSingleNode("ResID/@Type").InnerText == "Reservation")
                                _hotelBookRS.SupplierRef = (_hotelBookRS.SupplierRef != nl.SelectSingleNode("ResID/@ID").InnerText ? "" : "|") + nl.SelectSingleNode("ResID/@ID").InnerText;
                        }
                        // Address and phone are copied only when present; each sub-field is
                        // checked on its own.
                        node = _XMLDoc.SelectSingleNode("OTA_BookingInfoRS/HotelResList/HotelRes/Info/Address");
                        if (node != null)
                        {
                            _hotelBookRS.HotelAddress = new AddressType();
                            if (node.SelectSingleNode("AddressLine") != null)
                            {
                                _hotelBookRS.HotelAddress.AddressLines = new string[1];
                                _hotelBookRS.HotelAddress.AddressLines[0] = node.SelectSingleNode("AddressLine").InnerText;
                            }
                            if (node.SelectSingleNode("PostalCode") != null)
                                _hotelBookRS.HotelAddress.PostalCode = node.SelectSingleNode("PostalCode").InnerText;
                            if (node.SelectSingleNode("CityName") != null)
                                _hotelBookRS.HotelAddress.CityName = node.SelectSingleNode("CityName").InnerText;
                            if (node.SelectSingleNode("CountryName") != null)
                                _hotelBookRS.HotelAddress.Country = node.SelectSingleNode("CountryName").InnerText;
                            node = _XMLDoc.SelectSingleNode("OTA_BookingInfoRS/HotelResList/HotelRes/Info/Contacts");
                            if (node != null)
                            {
                                if (node.Attributes["Phone"] != null)
                                    _hotelBookRS.PhoneNo = node.Attributes["Phone"].InnerText;
                            }

                        }
                        CancelPenaltiesType cpt = new CancelPenaltiesType();
                        XmlNodeList nodeList1 = _XMLDoc.SelectNodes("OTA_BookingInfoRS/HotelResList/HotelRes/Rooms/Room");
                        if (nodeList1 != null && nodeList1.Count > 0)
                        {
                            List<CancelPenaltyType> cancelPenaltyList = new List<CancelPenaltyType>();
                            foreach (XmlNode node1 in nodeList1)
                            {
                                int policyCounter = 0;
                                // Each penalty of a room runs from its deadline date to the day
                                // before the next penalty's deadline, and the last one ends at
                                // arrival. For example, arrival on the 20th with Units 7 then 3
                                // gives the 13th to the 16th, then the 17th to the 20th.
                                foreach (XmlNode node2 in node1.SelectNodes("RoomRate/CancelPenalties/CancelPenalty"))
                                {
                                    CancelPenaltyType cpt1 = new CancelPenaltyType();
                                    cpt1.AmountPercent = new AmountPercentType();
                                    cpt1.AmountPercent.BasisType = AmountPercentTypeBasisType.DayRates;
                                    // Charges are converted from the supplier currency with
                                    // ConversionRate, which Book set.
                                    cpt1.AmountPercent.Amount = Math.Round(Convert.ToDecimal(node2["Charge"].Attributes["Amount"].InnerText) * ConversionRate, 2);
                                    DateTime penaltyEnd = BookingRQ.StayDateRange.Start;
                                    if (node1.SelectNodes("RoomRate/CancelPenalties/CancelPenalty").Count > 0 && policyCounter != node1.SelectNodes("RoomRate/CancelPenalties/CancelPenalty").Count - 1)
                                    {
                                        penaltyEnd = BookingRQ.StayDateRange.Start.AddDays(-Convert.ToInt32(node1.SelectNodes("RoomRate/CancelPenalties/CancelPenalty")[policyCounter + 1]["Deadline"].Attributes["Units"].InnerText));
                                        penaltyEnd = penaltyEnd.AddDays(-1);
                                    }
                                    CancelPolicy.getCancelPolicyDeadLine(ref cpt1, BookingRQ.Agent, BookingRQ.StayDateRange.Start.AddDays(-Convert.ToInt32(node2["Deadline"].Attributes["Units"].InnerText)), penaltyEnd, traceid, "Lorvemex", ref cancelPenaltyList);
                                    policyCounter = policyCounter + 1;
                                }
                            }
                            // Penalties from all rooms are collected into one list; with no room
                            // nodes, the default policy is used instead.
                            cpt.CancelPenalties = cancelPenaltyList.ToArray();
                        }
                        else
                            CancelPolicy.getDefaultCancelPolicy(ref cpt, BookingRQ.StayDateRange.End);
                        _hotelBookRS.CancelPolicies = cpt;
                        XmlNodeList nodeList2 = _XMLDoc.SelectNodes("OTA_BookingInfoRS/HotelResList/HotelRes/Info/Warnings/Msg");
                        HotelBookingEngine.RoomsType roomD = new HotelBookingEngine.RoomsType();
                        if (nodeList2 != null)
                        {
                            foreach (XmlNode node3 in nodeList2)
                            {
                                roomD.AdditionalDetails = roomD.AdditionalDetails + (node3 != null ? node3.InnerText : "</br>");
                            }
                        }
                        // Reached only when nothing above threw; this is the only place that sets
                        // success.
                        status = true;
                        _hotelBookRS.Status = "Success";
                    }
                    catch (Exception ex)
                    {
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), "Lorvemex", false);
                    }
                }

                strResponse = Common.Serialize(_hotelBookRS);

            }
            catch (Exception ex)
            {
                Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), "Lorvemex", false);
            }
            return strResponse;
        }
        #endregion

        #region Cancel

        /// <summary>
        /// Service for hotel cancel booking.
        /// </summary>
        /// <param name="CancelRequest"></param>
        /// <returns></returns>
        public string CancelBookingRQRS(HotelCancelRQRS CancelRequest)
        {
            // Sends a Cancel for the reservation in SupplierRef and returns the serialized
            // HotelCancelRQRS. A failed supplier call returns 'No Reference Found!', an exception
            // while building or sending returns its message, and missing credentials return an
            // empty string.
            string Cancelation = string.Empty;
            if (getCredentials(CancelRequest.AgentSupplierMapping))
            {
                string cancelRS = string.Empty;
                traceid = CancelRequest.TraceId;
                try
                {
                    StringBuilder LorvemexCancelRQ = new StringBuilder();

                    LorvemexCancelRQ.Append("<?xml version='1.0' encoding='utf-8'?>");
                    LorvemexCancelRQ.Append("<soap-env:Envelope xmlns:soap-env='http://schemas.xmlsoap.org/soap/envelope/'>");
                    LorvemexCancelRQ.Append("<soap-env:Header>");
                    LorvemexCancelRQ.Append("<wsse:Security xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>");
                    LorvemexCancelRQ.Append("<wsse:Username>" + _userName + "</wsse:Username>");
                    LorvemexCancelRQ.Append("<wsse:Password>" + _password + "</wsse:Password>");
                    LorvemexCancelRQ.Append("<Context>" + _lorvemexContext + "</Context>");
                    LorvemexCancelRQ.Append("</wsse:Security>");
                    LorvemexCancelRQ.Append("</soap-env:Header>");
                    LorvemexCancelRQ.Append("<soap-env:Body>");
                    LorvemexCancelRQ.Append("<OTA_CancelRQ xmlns='http://parsec.es/hotelapi/OTA2014Compact' Transaction='Cancel'>");
                    LorvemexCancelRQ.Append("<UniqueID Type='Reservation' ID='" + SecurityElement.Escape(CancelRequest.SupplierRef) + "'/>");
                    LorvemexCancelRQ.Append("</OTA_CancelRQ>");
                    LorvemexCancelRQ.Append("</soap-env:Body>");
                    LorvemexCancelRQ.Append("</soap-env:Envelope>");
                    
                    Audit.SaveXml("Lorvemex/Cancel/RQ_" + traceid, LorvemexCancelRQ.ToString());
                    // The request is saved before sending, so it is on record even when the call
                    // fails.
                    if (GetSupplierRS(LorvemexCancelRQ.ToString(), HotelActionURL + "hotelcancel", ref cancelRS))
                    {
                        try
                        {
                            Audit.SaveXml("Lorvemex/Cancel/RS_" + traceid, cancelRS);
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(cancelRS.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "").Replace("xmlns=\"http://parsec.es/hotelapi/OTA2014Compact\"", ""));
                            HotelCancelRQRS cancelResponse = new HotelCancelRQRS();
                            XmlNode node = doc.SelectSingleNode("OTA_BookingInfoRS");
                            // When the root is not OTA_BookingInfoRS, an empty cancel object is
                            // still serialized and returned.
                            if (node != null)
                            {
                                // CancelId joins the hotel reservation ID and the global
                                // reservation ID with '|'. The status is the ResStatus text with
                                // 'CA' replaced by 'Confirmed'.
                                cancelResponse.CancelId = node.SelectSingleNode("HotelResList/HotelRes/HotelResInfo/HotelResIDs/HotelResID/@ID").InnerText + "|" + doc.SelectSingleNode("OTA_BookingInfoRS/ResGlobalInfo/ResIDs/ResID/@ID").InnerText;
                                cancelResponse.CancelStatus = node.SelectSingleNode("HotelResList/HotelRes/@ResStatus").InnerText.Replace("CA", "Confirmed");
                            }
                            Cancelation = Common.Serialize(cancelResponse);
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Cancel.ToString(), ex.Message, ex.ToString(), "Lorvemex", false, "", "");
                        }
                    }
                    else
                    {
                        return "No Reference Found!";
                    }

                }
                catch (Exception ex)
                {
                    Cancelation = ex.Message;
                    Audit.Add(traceid, EventType.Cancel.ToString(), ex.Message, ex.ToString(), "Lorvemex", false, "", "");
                }
            }
            else
                Audit.Add(traceid, EventType.Cancel.ToString(), "Credentials Not Found", string.Empty, "Lorvemex", false, "", "");
            return Cancelation;
        }

        /// <summary>
        /// Sends a PreCancel using the part of SupplierRef before the first '^' as a Locator and
        /// returns the raw reply. It returns empty when credentials or the call fail. Unlike the
        /// other operations it neither sets traceid nor writes audit rows.
        /// </summary>
        public string PreCancel(HotelCancelRQRS PreCancelRequest)
        {
            string strPreCancelResult = string.Empty;
            string searchRS = string.Empty;
            if (!getCredentials(PreCancelRequest.AgentSupplierMapping))
                return strPreCancelResult;

            StringBuilder LorvemexPreCancelRQ = new StringBuilder();

            LorvemexPreCancelRQ.Append("<?xml version='1.0' encoding='utf-8'?>");
            LorvemexPreCancelRQ.Append("<soap-env:Envelope xmlns:soap-env='http://schemas.xmlsoap.org/soap/envelope/'>");
            LorvemexPreCancelRQ.Append("<soap-env:Header>");
            LorvemexPreCancelRQ.Append("<wsse:Security xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>");
            LorvemexPreCancelRQ.Append("<wsse:Username>" + _userName + "</wsse:Username>");
            LorvemexPreCancelRQ.Append("<wsse:Password>" + _password + "</wsse:Password>");
            LorvemexPreCancelRQ.Append("<Context>" + _lorvemexContext + "</Context>");
            LorvemexPreCancelRQ.Append("</wsse:Security>");
            LorvemexPreCancelRQ.Append("</soap-env:Header>");
            LorvemexPreCancelRQ.Append("<soap-env:Body>");
            LorvemexPreCancelRQ.Append("<OTA_CancelRQ xmlns='http://parsec.es/hotelapi/OTA2014Compact' Transaction='PreCancel'>");
            LorvemexPreCancelRQ.Append("<UniqueID Type='Locator' ID='" + SecurityElement.Escape(PreCancelRequest.SupplierRef.Split('^')[0]) + "'/>");
            LorvemexPreCancelRQ.Append("</OTA_CancelRQ>");
            LorvemexPreCancelRQ.Append("</soap-env:Body>");
            LorvemexPreCancelRQ.Append("</soap-env:Envelope>");

            string responseRS = string.Empty;

            if (GetSupplierRS(LorvemexPreCancelRQ.ToString(), HotelActionURL + "hotelcancel", ref responseRS))
            {
                strPreCancelResult = responseRS;
            }

            return strPreCancelResult;
        }
        #endregion

        /// <summary>
        /// POSTs the XML to pActionURL plus EndActionName and returns the body through pResponse,
        /// with true meaning the call succeeded. A reply containing both '&lt;errors&gt;' and
        /// 'notprocessed', compared case-insensitively, counts as a failure but is still passed
        /// back. Any exception replaces pResponse with a serialized error and returns false.
        /// </summary>
        private bool GetSupplierRS(string pRequest, string pActionURL, ref string pResponse)
        {
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(new Uri(pActionURL + EndActionName));
                Request.ContentType = "text/xml;charset=utf-8";
                Request.Method = "POST";
                // HttpWebRequest timeouts are in milliseconds, so this allows 100 seconds.
                Request.Timeout = 100000;
                // Asks for compressed replies; the reader below decompresses only when
                // Content-Encoding is gzip.
                Request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(pRequest);

                using (Stream stream = Request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
                using (HttpWebResponse response = (HttpWebResponse)Request.GetResponse())
                {
                    StreamReader streamRes;
                    if (response.Headers.Get("Content-Encoding") != null && response.Headers.Get("Content-Encoding").ToLower() == "gzip")
                        streamRes = new StreamReader(new GZipStream(response.GetResponseStream(), CompressionMode.Decompress));
                    else
                        streamRes = new StreamReader(response.GetResponseStream());

                    // The declaration is removed here so Search can concatenate several replies
                    // and wrap them in one root.
                    pResponse = streamRes.ReadToEnd().Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                    if (pResponse.ToLower().Contains("<errors>") && pResponse.ToLower().Contains("notprocessed"))
                        return false;
                }
            }
            catch (Exception ex)
            {
                pResponse = Audit.SerializeError(ex.Message, traceid);
                return false;
            }
            return true;
        }

        // Get meal type Info
        public string MealInfo(string id)
        {
            // Maps supplier meal-plan codes to text, and any other value gives ''. Callers that
            // need a match upper-case the code first.
            switch (id)
            {
                case "RO": return "Room Only";
                case "BB": return "Bed And Breakfast";
                case "HB": return "Half Board";
                case "FB": return "Full Board";
                case "AI": return "All Inclusive";
                default: return "";
            }
        }

        private bool getCredentials(List<AgentSupplierMapping> AgentSupplierMapping)
        {
            // Fills the three credential fields by ref from the agent-supplier mapping. The trace
            // id passed is whatever the field holds at the moment of the call.
            return HotelBookingEngine.Credentials.getCredentials(AgentSupplierMapping, ref _userName, ref _password, ref _lorvemexContext, this.traceid, "ABR", true);
        }

        public string GetTitle(string _title)
        {
            // Input is lowercased again here. Any unlisted title gives 'Mr' without a dot.
            switch (_title.ToLower())
            {
                case "mr": { return "Mr."; }
                case "ms": { return "Ms."; }
                case "mrs": { return "Mrs."; }
                case "dr": { return "Mstr."; }
                case "miss": { return "Ms."; }
                default: { return "Mr"; }
            }
        }

        /// <summary>
        /// Encodes 'total|currency|date', where the date is arrival minus the first penalty's
        /// deadline days if that is still in the future, and today otherwise. For example, arrival
        /// on the 20th with Units 5, viewed on the 10th, gives the 15th; Units '0' gives today.
        /// </summary>
        private string GetInfo(decimal total, string currency, XmlNodeList cancellation)
        {
            string MiscInfo = string.Empty;

            bool priceBreak = false;
            if (cancellation.Count > 0)
            {
                if (cancellation[0]["Deadline"].Attributes["Units"].InnerText != "0")
                    priceBreak = _searchRequest.Request.StayDateRange.Start.AddDays(Convert.ToDouble("-" + cancellation[0]["Deadline"].Attributes["Units"].InnerText)) > System.DateTime.Now;
                else
                    priceBreak = false;
            }

            if (priceBreak)
                MiscInfo = total + "|" + currency + "|" + _searchRequest.Request.StayDateRange.Start.AddDays(Convert.ToDouble("-" + cancellation[0]["Deadline"].Attributes["Units"].InnerText)).ToString("yyyy-MM-dd");
            else
                MiscInfo = total + "|" + currency + "|" + System.DateTime.Now.ToString("yyyy-MM-dd");

            return EncryptDecryptData.Encode(MiscInfo);
        }

        /// <summary>
        /// Same rule as the XmlNodeList overload, reading typed CancelPenalties. An empty penalty
        /// list falls through to today's date.
        /// </summary>
        private string GetInfo(decimal total, string currency, CancelPenalties cancellation)
        {
            string MiscInfo = string.Empty;

            bool priceBreak = false;
            if (cancellation.CancelPenalty.Count > 0)
            {
                if (cancellation.CancelPenalty[0].Deadline.Units != "0")
                    priceBreak = _searchRequest.Request.StayDateRange.Start.AddDays(Convert.ToDouble("-" + cancellation.CancelPenalty[0].Deadline.Units)) > System.DateTime.Now;
                else
                    priceBreak = false;
            }

            if (priceBreak)
                MiscInfo = total + "|" + currency + "|" + _searchRequest.Request.StayDateRange.Start.AddDays(Convert.ToDouble("-" + cancellation.CancelPenalty[0].Deadline.Units)).ToString("yyyy-MM-dd");
            else
                MiscInfo = total + "|" + currency + "|" + System.DateTime.Now.ToString("yyyy-MM-dd");

            return EncryptDecryptData.Encode(MiscInfo);
        }

        /// <summary>
        /// Encodes 'total|currency|yyyy-MM-dd' for the given date. GetRoomCombination appends the
        /// result to RoomTypeCode.
        /// </summary>
        private string EncryptInfo(string total, string currency, DateTime dateTime)
        {
            string MiscInfo = total + "|" + currency + "|" + dateTime.ToString("yyyy-MM-dd");
            return EncryptDecryptData.Encode(MiscInfo);
        }
    }
}
