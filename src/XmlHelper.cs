/*
 * Converts an SPSecurableObject to and from an XML file using XmlSerializer. SerializeToXML writes
 * the object, and LoadFromXml reads it back.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace SharePointPerm
{
		public class XmlHelper
		{
				public static void SerializeToXML(SPSecurableObject Object, string FilePath)
				{
						// Serialize to the specified XML Path 
						XmlSerializer serializer = new XmlSerializer(typeof(SPSecurableObject));
						// Passing false overwrites any existing file instead of appending to it.
						using (TextWriter xmlWriter = new StreamWriter(FilePath, false))
						{
								serializer.Serialize(xmlWriter, Object);
								xmlWriter.Close();
						}
				}

				public static SPSecurableObject LoadFromXml(string FilePath)
				{
						SPSecurableObject Settings = new SPSecurableObject();

						XmlSerializer serializer = new XmlSerializer(typeof(SPSecurableObject));
						using (TextReader xmlWriter = new StreamReader(FilePath))
						{
								// Deserialize throws InvalidOperationException on malformed XML,
								// so callers get an exception instead of a default object.
								Settings = (SPSecurableObject)serializer.Deserialize(xmlWriter);
								xmlWriter.Close();
						}

						return Settings;
				}
		}
}
