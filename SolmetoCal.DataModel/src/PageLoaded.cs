using System.Xml.Serialization;

namespace SolmetoCal.DataModel
{
    /// <summary>
    /// The main window's menu bar as read from Config/page_loaded.xml (XmlSerializer):
    /// menus/menu{name,load}/page{name,load,type,source,parameter}. A page of type "item" is a
    /// menu entry that opens the view named by source, or runs the command named by parameter;
    /// any other type is a separator.
    /// </summary>
    [XmlRoot("menus")]
    public class menus
    {
        [XmlElement("menu")]
        public menusMenu[] menu { get; set; }
    }

    public class menusMenu
    {
        [XmlAttribute]
        public string name { get; set; }

        [XmlAttribute]
        public bool load { get; set; }

        [XmlElement("page")]
        public menusMenuPage[] page { get; set; }
    }

    public class menusMenuPage
    {
        [XmlAttribute]
        public string name { get; set; }

        [XmlAttribute]
        public bool load { get; set; }

        [XmlAttribute]
        public string type { get; set; }

        [XmlAttribute]
        public string source { get; set; }

        [XmlAttribute]
        public string parameter { get; set; }
    }
}
