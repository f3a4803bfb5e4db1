/*
 * Helpers that turn a contact's idle minutes and status flags into the text shown in the UI.
 * ConvertStatusToString uses ConvertMinutesToString for the idle suffix.
 */
using System.Collections.Generic;
using System.Text;
using renvevio.shaim;

namespace DefaultUI
{
    class StaticConverters
    {
        #region Locals

        //used to preserve space between status change events
        static StringBuilder timeConverterStringBuilder = new StringBuilder();

        #endregion

        #region Public Helpers

        /// <summary>
        /// Example: 125.7 truncates to 125 minutes, giving "2 hours, 5 minutes". 61 gives "1 hour,
        /// 1 minute" and 30 gives "30 minutes". Zero returns an empty string, which callers treat
        /// as no idle time, while 0.5 still yields "0 minutes".
        /// </summary>
        public static string ConvertMinutesToString(double minutes)
        {
            if (minutes == 0)
                return "";

            int workingminutes = (int)minutes;
            int workinghours = workingminutes / 60;
            workingminutes -= (workinghours * 60);
            string returnstring;

            // The static builder is shared by all callers. It is locked and cleared before each
            // use so concurrent calls don't mix their output.
            lock (timeConverterStringBuilder)
            {
                timeConverterStringBuilder.Remove(0, timeConverterStringBuilder.Length);

                if (workinghours != 0)
                {
                    timeConverterStringBuilder.AppendFormat("{0} hour{1}, ",
                                                     workinghours, (workinghours != 1) ? "s" : "");
                }

                timeConverterStringBuilder.AppendFormat("{0} minute{1}",
                                                 workingminutes, (workingminutes != 1) ? "s" : "");

                returnstring = timeConverterStringBuilder.ToString();
            }

            return returnstring;
        }

        public static string ConvertStatusToString(ShaimContact contact)
        {
            string returnvalue = "";
            ContactStatus status = contact.Status;

            // This switch matches only these exact values. Combinations such as Away with Typing
            // leave an empty string for the second switch to replace.
            switch (status)
            {
                case ContactStatus.Online:
                case ContactStatus.Typing:
                    returnvalue = "Available";
                    break;
                case ContactStatus.Unknown:
                case ContactStatus.Offline:
                    returnvalue = "Offline";
                    break;
            }

            // Removing Typing lets Away or Idle combined with Typing still match below; for
            // example, Away|Typing becomes "Away". An Idle|Away contact idle for 90 minutes
            // becomes "Away, Idle for 1 hour, 30 minutes".
            status &= ~ContactStatus.Typing;
            string idletime = ConvertMinutesToString(contact.Info.IdleTime);

            switch (status)
            {
                case ContactStatus.Away:
                    returnvalue = "Away";
                    break;
                case ContactStatus.Idle | ContactStatus.Away:
                    returnvalue = "Away, Idle" + ((idletime != "") ? " for " + idletime : "");
                    break;
                case ContactStatus.Idle:
                    returnvalue = "Idle" + ((idletime != "") ? " for " + idletime : "");
                    break;
            }

            return returnvalue;
        }

        #endregion
    }
}
