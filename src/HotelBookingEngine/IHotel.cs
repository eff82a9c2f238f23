namespace HotelBookingEngine
{
    /// <summary>
    /// The engine's supplier interface: each supplier connector implements it.
    /// </summary>
    public interface IHotel
    {
        void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response);
        string Price(HotelSearchRQ pSearchRequest, string HotelId);
        string Book(HotelBookRQ BookRequest);
        string CancelBookingRQRS(HotelCancelRQRS CancelRequest);
        string PreCancel(HotelCancelRQRS PreCancelRequest);
    }

    /// <summary>
    /// The engine's suppliers; the number is the SourceId of their results.
    /// </summary>
    public enum HotelSource
    {
        Lorvemex = 1
    }
}
