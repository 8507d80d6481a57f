namespace Corgi
{
    public partial class SetEarthAnchorPointFromNameCommand
    {
        /// <summary>Cities the command knows: name, latitude, longitude (invariant culture, degrees), country, airport code.</summary>
        static string[,] cities()
        {
            // Every row must have exactly five columns, because the command takes Length / 5 as
            // the row count. Names are matched ignoring case, so they must differ by more than
            // case.
            return new string[,]
            {
                { "Nashville", "36.1627", "-86.7816", "US", "BNA" },
                { "Dallas", "32.7767", "-96.7970", "US", "DFW" },
                { "New York", "40.7128", "-74.0060", "US", "JFK" },
                { "Seattle", "47.6062", "-122.3321", "US", "SEA" },
                { "London", "51.5074", "-0.1278", "GB", "LHR" },
                { "Paris", "48.8566", "2.3522", "FR", "CDG" },
                { "Zurich", "47.3769", "8.5417", "CH", "ZRH" },
                { "Tokyo", "35.6762", "139.6503", "JP", "HND" },
                { "Singapore", "1.3521", "103.8198", "SG", "SIN" },
                { "Sydney", "-33.8688", "151.2093", "AU", "SYD" },
                { "Cape Town", "-33.9249", "18.4241", "ZA", "CPT" },
                { "Sao Paulo", "-23.5505", "-46.6333", "BR", "GRU" },
            };
        }
    }
}
