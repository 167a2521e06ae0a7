/*
 * Parameter objects for posting booking changes for a person. The base class carries the booking's
 * absence, project, work operation, person, time, type and a calculation flag, and the derived
 * classes add the fields needed to delete, add or update a booking.
 */
using System;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Brabenia.TimeCard.WebServer.Helper
{
    [DataContract]
    class PostChangesActionParameter
    {
        /// <summary>
        /// Excluded from System.Text.Json serialization, so the client travels with the parameters
        /// but is left out of the JSON.
        /// </summary>
        [JsonIgnore]
        public Webclient webclient { get; set; }

        public string absenceName { get; set; }

        public string projectName { get; set; }

        public string workOperationName { get; set; }

        public int personId { get; set; }

        public DateTime bookingTime { get; set; }

        public int bookingeType { get; set; }

        public bool WithCalculation { get; set; }
    }

    [DataContract]
    class PostChangesActionParameterForDelete : PostChangesActionParameter
    {
        /// <summary>
        /// The from and to values give the time range that the deletion applies to.
        /// </summary>
        public DateTime from { get; set; }
        public DateTime to { get; set; }
        public bool prjBegin { get; set; }
    }

    [DataContract]
    class PostChangesActionParameterForAddBooking : PostChangesActionParameter
    {
        public string Comment { get; set; }
        public bool Notify { get; set; }
    }

    [DataContract]
    class PostChangesActionParameterForUpdate : PostChangesActionParameter
    {
        public DateTime firstDate { get; set; }

        public bool prjBegin { get; set; }

        public DateTime from { get; set; }
        public DateTime to { get; set; }
        /// <summary>
        /// The old values keep the booking's previous state next to the new from, to, time, type,
        /// absence, project and work operation.
        /// </summary>
        public DateTime oldFrom { get; set; }
        public DateTime oldTo { get; set; }


        public string Comment { get; set; }

        public DateTime oldBookingTime { get; set; }

        public string oldType { get; set; }

        public string oldAbsence { get; set; }

        public string oldProjectName { get; set; }

        public string oldWorkOperationName { get; set; }
    }
}
