namespace Jallavik.Client.DatabaseAddinCommons
{
    using NLog;

    /// <summary>
    /// Formats phone numbers for display. An add-in creates one in Init and calls Exit on exit.
    /// </summary>
    public class LocationManager
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();

        private static LocationManager _current;

        public LocationManager()
        {
            _current = this;
        }

        /// <summary>
        /// Null and empty numbers come back as they are; a canonical number "+49 (30) 12345" is
        /// shown without its area code brackets: "+49 30 12345".
        /// </summary>
        public static string FormatNumberToDisplay(string number)
        {
            if (string.IsNullOrEmpty(number))
                return number;
            return number.Replace("(", "").Replace(")", "").Trim();
        }

        public void Exit()
        {
            _log.Debug("Exit");
            if (_current == this)
                _current = null;
        }
    }
}
