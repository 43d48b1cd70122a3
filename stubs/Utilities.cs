// Stand-in for the host SDK's logger and XML serializer, which cannot be had here.
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Evritra.Modern.Utilities.Services.Logging
{
    /// <summary>
    /// While enabled, writes each line at or above the set severity to standard error.
    /// </summary>
    public static class Logger
    {
        public enum LogSeverity { Trace, Information, Error }

        private static LogSeverity _severity = LogSeverity.Information;
        private static string _name = string.Empty;

        public static bool IsLoggingEnabled { get; set; }

        public static void Setup(LogSeverity severity, string name)
        {
            _severity = severity;
            _name = name;
        }

        public static void Log(LogSeverity severity, string message)
        {
            if (IsLoggingEnabled && severity >= _severity)
            {
                Console.Error.WriteLine(_name + " " + severity + ": " + message);
            }
        }

        public static void Log(Exception ex, string message)
        {
            Log(LogSeverity.Error, message + ": " + ex.GetBaseException().Message);
        }
    }
}

namespace Evritra.Modern.Utilities
{
    /// <summary>
    /// XML on one line, with no declaration and no namespace attributes.
    /// </summary>
    public static class Serializer
    {
        public static string Serialize<T>(T value)
        {
            XmlSerializerNamespaces noNamespaces = new XmlSerializerNamespaces();
            noNamespaces.Add(string.Empty, string.Empty);
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value, noNamespaces);
            }
            return text.ToString();
        }

        public static T Deserialize<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }
    }
}
