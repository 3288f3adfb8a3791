/*
 * Holds one syslog message's fields and renders them as text in two layouts. UDPMessage gives a
 * short "<PRI> timestamp host app: text" line. TCPMessage gives the structured layout: priority
 * and version, an invariant-culture timestamp, host, app, process ID, message ID, then bracketed
 * structured data. Both compute the priority as facility times 8 plus severity, and both add the
 * header only on request. StructuredDataElement pairs an ID, given a default enterprise suffix
 * when it lacks "@", with its parameter map.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace Ralroro.SyslogServer.Core
{
    /// <summary>
    /// Syslog Message
    /// </summary>
    public class SyslogMessage
    {
        /// <summary>
        /// These statics are read only when a message is constructed, so changing them affects only
        /// messages created afterwards.
        /// </summary>
        public static Facility DefaultFacility = Facility.UserLevelMessages;
        public static Severity DefaultSeverity = Severity.Informational;
        
        /// <summary>
        /// This constructor and the next leave TimeStamp, Source, ProcId and MsgId null. Header
        /// rendering reads these (Value and Length), so they must be set before a header is
        /// requested.
        /// </summary>
        public SyslogMessage(string message) :
            this(DefaultFacility, DefaultSeverity, "", message)
        {
        }

        public SyslogMessage(Severity severity, string appName, string message) :
            this(DefaultFacility, severity, appName, message)
        {
        }

        public SyslogMessage(Facility facility, Severity severity, string appName, string message)
        {
            this.Facility = facility;
            this.Severity = severity;
            this.AppName = appName;
            this.Message = message;
        }

        /// <summary>
        /// Syslog Message Class Constructor
        /// </summary>
        /// <param name="facility">Syslog Message Facility</param>
        /// <param name="severity">Syslog Message Severity</param>
        /// <param name="appName">Application Name</param>
        /// <param name="message">Syslog Message Body</param>
        public SyslogMessage(DateTimeOffset? dateTimeOffset, Facility facility, Severity severity, string source, string appName, string message)
        {
            this.TimeStamp = dateTimeOffset;
            this.Facility = facility;
            this.Severity = severity;
            this.Source = source;
            this.AppName = appName;
            this.Message = message;
        }


        /// <summary>
        /// Syslog Message Class Constructor
        /// </summary>
        /// <param name="facility">Syslog Message Facility</param>
        /// <param name="severity">Syslog Message Severity</param>
        /// <param name="appName">Application Name</param>
        /// <param name="procId">Process Number Associated with Message</param>
        /// <param name="msgId">Message ID Associated with Message</param>
        /// <param name="message">Syslog Message Body</param>
        public SyslogMessage(DateTimeOffset? dateTimeOffset, Facility facility, Severity severity, string hostName, string appName, string procId, string msgId, string message, params StructuredDataElement[] structuredDataElements) : 
            this(dateTimeOffset,  facility, severity, hostName, appName, message)
        {
            this.ProcId = procId;
            this.MsgId = msgId;
            this.StructuredDataElements = structuredDataElements;
        }

        /// <summary>
        /// Fixed at 1, the structured syslog format's only version, and written right after the
        /// priority in TCPMessage's header, as in "&lt;14&gt;1".
        /// </summary>
        public int Version
        {
            get { return 1; }
        }

        public Facility Facility { get; set; }

        public Severity Severity { get; set; }

        public DateTimeOffset? TimeStamp { get; set; }
    
        public string Source { get; set; }

        public string AppName { get; set; }

        public string ProcId { get; set; }

        public string MsgId { get; set; }
        
        public string Message { get; set; }
        public IEnumerable<StructuredDataElement> StructuredDataElements { get; set; }
        #region Formatting

        public string UDPMessage(bool AddHeader = false)
        {
            StringBuilder message = new StringBuilder();
           
            if (AddHeader)
            {
                // A facility value of 1 and a severity of 6 give 1*8+6 = 14, written as "<14> ".
                int priority = (int)Facility * 8 + (int)Severity;

                message.Append("<").Append(priority.ToString()).Append("> ");

                // Reading TimeStamp.Value needs a timestamp to be set. It is written in the
                // current culture's default format, unlike TCPMessage's fixed format.
                message.Append(TimeStamp.Value.ToString()).Append(" ");
                message.Append(Source).Append(" ");

                string appName = this.AppName;

                // The app name is cut to 32 characters here but to 48 in TCPMessage, and no
                // characters are removed.
                if (AppName.Length > 32)
                    appName = AppName.Substring(0, 32);
               
                message.Append(appName);
                message.Append(": ");
            }
            message.Append(Message ?? "");
            return message.ToString();
        }

        public string TCPMessage(bool AddHeader = false)
        {
            StringBuilder message = new StringBuilder();
            // A scratch holder, reused for each field in turn.
            string maxField = "";

            if (AddHeader)
            {
                int priority = (int)Facility * 8 + (int)Severity;

                message.Append("<").Append(priority.ToString()).Append(">");
                message.Append(Version);
                
                // With no timestamp the nil value "-" is written in its place.
                if (TimeStamp != null)
                    message.Append(" ").Append(TimeStamp.Value.ToString("yyyy-MM-ddTHH:mm:ss.ffffffK", CultureInfo.InvariantCulture));
                else
                    message.Append(" ").Append("-");

                maxField = Source;

                if (Source.Length > 255)
                    maxField = Source.Substring(0, 255);

                // Spaces are removed because they separate header fields, and '=', '"' and ']'
                // because they delimit structured data. Truncation comes before removal, so a
                // field can end up shorter than its limit. The limits are Source 255, AppName 48,
                // ProcId 128 and MsgId 32.
                maxField = maxField.Replace(" ", "").Replace("=", "").Replace("\"", "").Replace("]", "");
                message.Append(" ").Append(maxField);
                   
                maxField = AppName;

                if (AppName.Length > 48)
                    maxField = AppName.Substring(0, 48);

                maxField = maxField.Replace(" ", "").Replace("=", "").Replace("\"", "").Replace("]", "");
                message.Append(" ").Append(maxField);

                maxField = ProcId;

                if (ProcId.Length > 128)
                    maxField = ProcId.Substring(0, 128);

                maxField = maxField.Replace(" ", "").Replace("=", "").Replace("\"", "").Replace("]", "");
                message.Append(" ").Append(maxField);

                maxField = MsgId;

                if (MsgId.Length > 32)
                    maxField = MsgId.Substring(0, 32);

                maxField = maxField.Replace(" ", "").Replace("=", "").Replace("\"", "").Replace("]", "");
                message.Append(" ").Append(maxField);
            }

            // ToList evaluates the sequence once, so Any and the loop see the same elements.
            var structuredDataElements = this.StructuredDataElements?.ToList();

            if (structuredDataElements != null && structuredDataElements.Any())
            {
                foreach (var structuredDataElement in structuredDataElements)
                {
                    maxField = structuredDataElement.Id;

                    // IDs are cut to 32 characters and cleaned like the header fields, so the "@"
                    // suffix added by StructuredDataElement can be cut off.
                    if (maxField.Length > 32)
                        maxField = maxField.Substring(0, 32);

                    maxField = maxField.Replace(" ", "").Replace("=", "").Replace("\"", "").Replace("]", "");

                    message.Append(" [").Append(maxField);

                    foreach (var param in structuredDataElement.Parameters)
                    {
                        maxField = "";

                        // A null value is rendered as an empty quoted string.
                        if (param.Value != null)
                        {
                            maxField = param.Value;

                            if (maxField.Length > 255)
                                maxField = maxField.Substring(0, 255);
                        
                            // Backslashes are doubled first, so the backslashes added before '"'
                            // and ']' are not doubled again. Truncation to 255 happens before
                            // escaping, so the output can be longer than 255. Parameter names are
                            // appended unchanged.
                            maxField = maxField.Replace(@"\", @"\\").Replace(@"""", @"\""").Replace("]", "\\]");
                        }

                        message.Append(" " + param.Key + "=\"" + maxField + "\"");
                    }

                    message.Append("]");
                }
            }
            // With a header and no structured data the nil value "-" stands in its field.
            else if (AddHeader)
                message.Append(" -");

            // The body always follows a space, and a null body becomes empty, which leaves a
            // trailing space.
            message.Append(" ").Append(Message ?? "");
            return message.ToString();
        }

        #endregion
    }

    public class StructuredDataElement
    {
        public const string DefaultPrivateEnterpriseNumber = "32473";
        private readonly string id = "";
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        public StructuredDataElement(string id, Dictionary<string, string> parameters)
        {
            // "origin" becomes "origin@32473", while "x@1" is kept as it is.
            this.id = (id.Contains("@") ? id : (id + "@" + DefaultPrivateEnterpriseNumber));
            // The caller's dictionary is stored by reference, so later changes made by the caller
            // show up in rendering.
            this.parameters = parameters;
        }

        public string Id => this.id;

        public Dictionary<string, string> Parameters => this.parameters;
    }
}
