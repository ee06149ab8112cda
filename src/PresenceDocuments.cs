/*
 * Maps presence category XML onto public-field classes that XmlSerializer fills: the state
 * document with its four derived kinds, the contact card with its identities and phones, and the
 * note with its bodies. All types of one document take their namespace from the root class's NS
 * constant, so their elements match only in that namespace. The XmlInclude list on stateType lets
 * the serializer pick a subclass from an element's xsi:type, so deserializing with
 * typeof(stateType) can give a userState, machineState, aggregateState or aggregateMachineState
 * object.
 */
using System.Xml.Serialization;

namespace OCSConnector
{
    // XmlSerializer classes for the presence category documents that the handlers read: state,
    // contact card and note. Only the elements and attributes the handlers use are mapped; the
    // serializer ignores the rest.

    [XmlRoot("state", Namespace = stateType.NS)]
    [XmlType(Namespace = stateType.NS)]
    [XmlInclude(typeof(userState)), XmlInclude(typeof(machineState)), XmlInclude(typeof(aggregateState)), XmlInclude(typeof(aggregateMachineState))]
    public class stateType
    {
        public const string NS = "http://schemas.microsoft.com/2006/09/sip/state";

        public uint availability;
        /// <summary>
        /// Repeated activity children are collected straight into this array, with no wrapping
        /// element, in document order.
        /// </summary>
        [XmlElement("activity")]
        public activityType[] activity;
        public string endpointLocation;
    }

    [XmlType("userState", Namespace = stateType.NS)]
    public class userState : stateType { }

    [XmlType("machineState", Namespace = stateType.NS)]
    public class machineState : stateType { }

    [XmlType("aggregateState", Namespace = stateType.NS)]
    public class aggregateState : stateType { }

    [XmlType("aggregateMachineState", Namespace = stateType.NS)]
    public class aggregateMachineState : stateType
    {
        /// <summary>
        /// Read from an attribute on the state element itself, not from a child, so only
        /// aggregateMachineState objects carry it.
        /// </summary>
        [XmlAttribute]
        public string endpointId;
    }

    [XmlType(Namespace = stateType.NS)]
    public class activityType
    {
        [XmlAttribute]
        public string token;
        /// <summary>
        /// Each custom child is read into an LCIDType: its LCID attribute gives the locale and its
        /// text gives the value.
        /// </summary>
        [XmlElement("custom")]
        public LCIDType[] custom;
    }

    [XmlType(Namespace = stateType.NS)]
    public class LCIDType
    {
        [XmlAttribute]
        public uint LCID;
        [XmlText]
        public string Value;
    }

    [XmlRoot("contactCard", Namespace = contactCardType.NS)]
    [XmlType(Namespace = contactCardType.NS)]
    public class contactCardType
    {
        public const string NS = "http://schemas.microsoft.com/2006/09/sip/contactcard";

        [XmlElement("identity")]
        public identityType[] identity;
        [XmlElement("phone")]
        public phoneType[] phone;
    }

    [XmlType(Namespace = contactCardType.NS)]
    public class identityType
    {
        public nameType name;
    }

    [XmlType(Namespace = contactCardType.NS)]
    public class nameType
    {
        [XmlElement("displayName")]
        public textType[] displayName;
    }

    [XmlType(Namespace = contactCardType.NS)]
    public class phoneType
    {
        [XmlAttribute]
        public string type;
        /// <summary>
        /// Unlike type, uri is a child element, and its text content lands in textType.Value.
        /// </summary>
        public textType uri;
    }

    [XmlType(Namespace = contactCardType.NS)]
    public class textType
    {
        [XmlText]
        public string Value;
    }

    [XmlRoot("note", Namespace = noteType.NS)]
    [XmlType(Namespace = noteType.NS)]
    public class noteType
    {
        public const string NS = "http://schemas.microsoft.com/2006/09/sip/note";

        [XmlElement("body")]
        public noteBodyType[] body;
    }

    [XmlType(Namespace = noteType.NS)]
    public class noteBodyType
    {
        [XmlAttribute]
        public string type;
        [XmlText]
        public string Value;
    }
}
