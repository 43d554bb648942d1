/*
 * Holds a timestamped event record, and the theme and compact-navigation options serialized under
 * an XML root named Options.
 */
using System;
using System.Xml.Serialization;

namespace GuardDesk
{
    public class GuardEvent
    {
        public DateTime Time;
        public String State;
        public String Title;
        public String Detail;
    }

    [XmlRoot("Options")]
    public sealed class NavigationAppearance
    {
        public String Theme = "system";
        public Boolean CompactNavigation = false;
    }
}
