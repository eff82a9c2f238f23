namespace HotelBookingEngine
{
    /// <summary>
    /// Maps a supplier's meal code or name to the engine's one name for that board basis.
    /// </summary>
    public static class MapHotelBoardBasis
    {
        public static string GetMappedBoardBasis(string boardBasis)
        {
            switch ((boardBasis ?? "").Trim().ToUpperInvariant())
            {
                case "RO": case "ROOM ONLY": return "ROOM ONLY";
                case "BB": case "BED AND BREAKFAST": case "BED & BREAKFAST": return "BED & BREAKFAST";
                case "HB": case "HALF BOARD": return "HALF BOARD";
                case "FB": case "FULL BOARD": return "FULL BOARD";
                case "AI": case "ALL INCLUSIVE": return "ALL INCLUSIVE";
                default: return boardBasis;
            }
        }
    }
}
