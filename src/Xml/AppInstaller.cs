/*
 * XmlSerializer mapping for an App Installer root element: the Uri and Version attributes plus its
 * MainBundle child.
 */
using System.Xml.Serialization;

namespace LorveDor.Installer.Xml;

[XmlRoot(ElementName = "AppInstaller", Namespace = "http://schemas.microsoft.com/appx/appinstaller/2017/2")]
public class AppInstaller
{
    [XmlAttribute("Uri")]
    public string? Uri { get; set; }

    [XmlAttribute("Version")]
    public string? Version { get; set; }

    [XmlElement("MainBundle")]
    public MainBundle? MainBundle { get; set; }
}
