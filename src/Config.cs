using System;
using System.IO;
using System.Xml;

namespace ProjectInspector
{
	// The settings file, in the .NET appSettings form:
	// <configuration><appSettings><add key="AutoUpdate" value="True"/>...</appSettings></configuration>
	public class Config
	{
		public string cfgFile = "";

		// The value attribute of the node that xpath selects, or null when the file or the node is not there.
		public string GetValue(string xpath)
		{
			if(!File.Exists(cfgFile))
				return null;
			XmlDocument doc = new XmlDocument();
			doc.Load(cfgFile);
			XmlElement node = (XmlElement)doc.SelectSingleNode(xpath);
			if(node == null)
				return null;
			return node.GetAttribute("value");
		}

		// Sets or adds the key under appSettings, creating the file when there is none.
		public void SetValue(string key, string value)
		{
			XmlDocument doc = new XmlDocument();
			if(File.Exists(cfgFile))
				doc.Load(cfgFile);
			else
				doc.LoadXml("<configuration><appSettings/></configuration>");
			XmlElement node = (XmlElement)doc.SelectSingleNode("//appSettings/add[@key='" + key + "']");
			if(node == null)
			{
				node = doc.CreateElement("add");
				node.SetAttribute("key", key);
				doc.SelectSingleNode("//appSettings").AppendChild(node);
			}
			node.SetAttribute("value", value);
			doc.Save(cfgFile);
		}
	}
}
