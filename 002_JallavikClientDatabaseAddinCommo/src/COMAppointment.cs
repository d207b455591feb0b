/*
 * Holds one appointment's values as settable properties for COM callers. It also returns any of
 * them as a string by property name, turning numbers into decimal text and times into UTC
 * round-trip text.
 */
using ECtiClientLib;

using System;
using System.Runtime.InteropServices;


namespace Jallavik.Client.DatabaseAddinCommons
{
    [ComVisible(true)]
    public class COMAppointment :
        ECOMAppointment

    {
        public int AllDay { get; set; }

        public string Body { get; set; }

        public string Category { get; set; }

        public string DataSource { get; set; }

        public int Duration { get; set; }

        public DateTime End { get; set; }

        public string EntryID { get; set; }

        public int Importance { get; set; }

        public string InstanceKey { get; set; }

        public string Location { get; set; }

        public string OwnerName { get; set; }

        public int Sensitivity { get; set; }

        public DateTime Start { get; set; }

        public int Status { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// Returns the property named by bstrKey as a string. Integers use ToString, so a Duration
        /// of 30 gives "30". An unknown key gives "", while a known but unset string property gives
        /// null.
        /// </summary>
        public string GetFieldValue(string bstrKey)
        {
            switch (bstrKey)
            {
                case "AllDay":
                    return AllDay.ToString();
                case "Body":
                    return Body;
                case "Category":
                    return Category;
                case "DataSource":
                    return DataSource;
                case "Duration":
                    return Duration.ToString();
                // ToUniversalTime treats a DateTime of unspecified kind as local time. The "o"
                // format then produces round-trip ISO 8601 text ending in "Z".
                case "End":
                    return End.ToUniversalTime().ToString("o");
                case "EntryID":
                    return EntryID;
                case "Importance":
                    return Importance.ToString();
                case "InstanceKey":
                    return InstanceKey;
                case "Location":
                    return Location;
                case "OwnerName":
                    return OwnerName;
                case "Sensitivity":
                    return Sensitivity.ToString();
                case "Start":
                    return Start.ToUniversalTime().ToString("o");
                case "Status":
                    return Status.ToString();
                case "Subject":
                    return Subject;
                default:
                   return "";
            }
        }
    }
}
