using System.Xml.Serialization;

namespace SolmetoCal.DataModel.Repositories
{
    /// <summary>
    /// Root of the SolmetoCal settings file (XmlSerializer): named configurations ("PageParameters",
    /// "SystemParameters") of named items holding named parameters. The file's last line is an XML
    /// comment with the MD5 of the PageParameters content (see RunningConfigManager).
    /// </summary>
    [XmlRoot("gartatro")]
    public class gartatro
    {
        /// <summary>
        /// File name of the settings file; "-spec FILE" on the command line replaces it.
        /// </summary>
        public static string Filename = "gartatro.xml";

        /// <summary>
        /// Application title shown in the main window and on reports; "-title TEXT" replaces it.
        /// </summary>
        public static string Title = "SolmetoCal";

        [XmlElement("configuration")]
        public gartatroConfiguration[] configuration { get; set; }
    }

    public class gartatroConfiguration
    {
        [XmlAttribute]
        public string name { get; set; }

        [XmlElement("item")]
        public gartatroConfigurationItem[] item { get; set; }
    }

    public class gartatroConfigurationItem
    {
        [XmlAttribute]
        public string name { get; set; }

        [XmlElement("parameter")]
        public gartatroConfigurationItemParameter[] parameter { get; set; }
    }

    public class gartatroConfigurationItemParameter
    {
        [XmlAttribute]
        public string name { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
