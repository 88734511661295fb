/*
 * Keeps Bluetooth settings in one XML file under the app data folder: one stored address per
 * profile group, plus named text fields under the phone entry. Each of the four internal methods
 * first calls GetXmlFilePath, which creates the file from a template if it is missing and, once
 * per process, rewrites it if the phone address element is absent. Each method then loads the
 * whole document, finds one node by XPath, and saves the whole document after any change. If a
 * lookup throws, the file is deleted and rebuilt from the template before the lookup is retried;
 * in the field methods, XPath syntax errors are exempt from this. Setters return BTError codes,
 * and getters return a default value, logging errors instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using valleza.Plugins;
using App.Bluetooth.Interop;

namespace BluetoothXml
{
	internal class BluetoothXmlStore
	{
		/// <summary>
		/// Set to true at the end of the first GetXmlFilePath call, even if that call failed, so
		/// the structure check runs at most once per process while the static field lives.
		/// </summary>
		private static bool fileChecked = false;

		/// <summary>
		/// Template written when the file is created or rebuilt. Only PHONES and A2DPSRC are read
		/// or written by this class.
		/// </summary>
		private static string defaultXml = "<APPDATA>\r\n  <DEVICES>\r\n    <PHONES>\r\n      <DEFAULT>\r\n        <BDADDR>00:00:00:00:00:00</BDADDR>\r\n        <PBAP>False</PBAP>\r\n      </DEFAULT>\r\n    </PHONES>\r\n    <A2DPSRC>\r\n      <DEFAULT>\r\n        <BDADDR>00:00:00:00:00:00</BDADDR>\r\n      </DEFAULT>\r\n    </A2DPSRC>\r\n    <A2DPSNK>\r\n      <DEFAULT>\r\n        <BDADDR>00:00:00:00:00:00</BDADDR>\r\n      </DEFAULT>\r\n    </A2DPSNK>\r\n  </DEVICES>\r\n  <GENERAL>\r\n  </GENERAL>\r\n</APPDATA>\r\n";

		/// <summary>
		/// An empty field name returns GENERIC before any file access. A null name throws inside
		/// the try and also returns GENERIC.
		/// </summary>
		internal static int SetPhoneField(string field, string value)
		{
			XmlDocument doc;
			string path;
			XmlNode node;
			XmlNode newNode;
			int num;

			doc = null;
			node = null;
			newNode = null;
			try
			{
				if (field.Length == 0)
				{
					num = valleza.Plugins.Bluetooth.BTError.GENERIC;
					return num;
				}
				path = BluetoothXmlStore.GetXmlFilePath();
				doc = new XmlDocument();
				doc.Load(path);
				node = null;
				try
				{
					// The field name becomes part of the XPath, so a name that is not a valid
					// XPath step throws here, not at load time, and fails the call with the file
					// left as it is.
					node = doc.SelectSingleNode(string.Concat("APPDATA/DEVICES/PHONES/DEFAULT/", field));
				}
				catch (Exception corruptError) when (!(corruptError is System.Xml.XPath.XPathException))
				{
					// Any other failure of the lookup deletes the settings file. GetXmlFilePath then
					// recreates it from the template, so all stored values are lost before the
					// lookup is retried.
					CFTools.writeError(string.Concat("Bluetooth XML FIle is Corrupt, ", corruptError.Message), corruptError.StackTrace);
					File.Delete(path);
					path = BluetoothXmlStore.GetXmlFilePath();
					doc.Load(path);
					node = doc.SelectSingleNode(string.Concat("APPDATA/DEVICES/PHONES/DEFAULT/", field));
				}
				// A missing field is created as a new child of PHONES/DEFAULT. If that parent is
				// itself absent, AppendChild throws on null and the outer catch returns GENERIC.
				if (node == null)
				{
					node = doc.SelectSingleNode("APPDATA/DEVICES/PHONES/DEFAULT");
					newNode = doc.CreateNode(XmlNodeType.Element, field, "");
					newNode.InnerText = value;
					node.AppendChild(newNode);
				}
				else
				{
					node.InnerText = value;
				}
				// The whole document is rewritten for one field change. Nothing is saved on any
				// path that returns GENERIC after loading.
				doc.Save(path);
			}
			catch (Exception error)
			{
				BluetoothNative.WriteErrorLog(error.Message, error.StackTrace);
				num = valleza.Plugins.Bluetooth.BTError.GENERIC;
				return num;
			}
			num = valleza.Plugins.Bluetooth.BTError.NONE;
			return num;
		}

		/// <summary>
		/// Only the length is checked, so any 17-character string is accepted, as in
		/// "AA:BB:CC:DD:EE:FF" (six pairs and five colons). The format is not checked.
		/// </summary>
		internal static int SetDeviceAddress(valleza.Plugins.Bluetooth.Profile profile, string address)
		{
			XmlDocument doc;
			string path;
			XmlNode node;
			int num;

			path = null;
			doc = null;
			node = null;
			try
			{
				if (address.Length != 17)
				{
					num = valleza.Plugins.Bluetooth.BTError.GENERIC;
					return num;
				}
				path = BluetoothXmlStore.GetXmlFilePath();
				doc = new XmlDocument();
				doc.Load(path);
				node = null;
				try
				{
					// ATRAC selects the phone entry. Every other profile value selects A2DPSRC.
					if (profile == valleza.Plugins.Bluetooth.Profile.ATRAC)
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR");
					}
					else
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/A2DPSRC/DEFAULT/BDADDR");
					}
				}
				catch (Exception corruptError)
				{
					CFTools.writeError(string.Concat("Bluetooth XML File is Corrupt, ", corruptError.Message), corruptError.StackTrace);
					File.Delete(path);
					path = BluetoothXmlStore.GetXmlFilePath();
					doc.Load(path);
					if (profile == valleza.Plugins.Bluetooth.Profile.ATRAC)
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR");
					}
					else
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/A2DPSRC/DEFAULT/BDADDR");
					}
				}
				// If the address element is missing, the template address text is written there
				// and saved, then the node is looked up again. GENERIC is returned only if that
				// second lookup still finds nothing.
				if (node == null)
				{
					if (profile == valleza.Plugins.Bluetooth.Profile.ATRAC)
					{
						CFTools.writeXMLField(doc, "/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR", "00:00:00:00:00:00");
					}
					else
					{
						CFTools.writeXMLField(doc, "/APPDATA/DEVICES/A2DPSRC/DEFAULT/BDADDR", "00:00:00:00:00:00");
					}
					doc.Save(path);
					if (profile == valleza.Plugins.Bluetooth.Profile.ATRAC)
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR");
					}
					else
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/A2DPSRC/DEFAULT/BDADDR");
					}
				}
				if (node != null)
				{
					node.InnerText = address;
				}
				else
				{
					num = valleza.Plugins.Bluetooth.BTError.GENERIC;
					return num;
				}
				doc.Save(path);

			}
			catch (Exception error)
			{
				BluetoothNative.WriteErrorLog(error.Message, error.StackTrace);
				num = valleza.Plugins.Bluetooth.BTError.GENERIC;
				return num;
			}
			num = valleza.Plugins.Bluetooth.BTError.NONE;
			return num;
		}

		/// <summary>
		/// Any failure ends in the fallback below, so callers always receive a string and never an
		/// exception.
		/// </summary>
		internal static string GetDeviceAddress(valleza.Plugins.Bluetooth.Profile profile)
		{
			XmlDocument doc;
			string path;
			XmlNode node;
			string result;
			path = null;
			doc = null;
			node = null;
			try
			{
				path = BluetoothXmlStore.GetXmlFilePath();
				doc = new XmlDocument();
				doc.Load(path);
				node = null;
				try
				{
					if (profile == valleza.Plugins.Bluetooth.Profile.ATRAC)
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR");
					}
					else
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/A2DPSRC/DEFAULT/BDADDR");
					}
				}
				catch (Exception corruptError)
				{
					CFTools.writeError(string.Concat("Bluetooth XML FIle is Corrupt, ", corruptError.Message), corruptError.StackTrace);
					File.Delete(path);
					path = BluetoothXmlStore.GetXmlFilePath();
					doc.Load(path);
					if (profile == valleza.Plugins.Bluetooth.Profile.ATRAC)
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR");
					}
					else
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/A2DPSRC/DEFAULT/BDADDR");
					}
				}
				// A read can change the file: a missing address element is filled in with the
				// template value and saved before it is returned.
				if (node == null)
				{
					if (profile == valleza.Plugins.Bluetooth.Profile.ATRAC)
					{
						CFTools.writeXMLField(doc, "/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR", "00:00:00:00:00:00");
					}
					else
					{
						CFTools.writeXMLField(doc, "/APPDATA/DEVICES/A2DPSRC/DEFAULT/BDADDR", "00:00:00:00:00:00");
					}
					doc.Save(path);
					if (profile == valleza.Plugins.Bluetooth.Profile.ATRAC)
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/PHONES/DEFAULT/BDADDR");
					}
					else
					{
						node = doc.SelectSingleNode("/APPDATA/DEVICES/A2DPSRC/DEFAULT/BDADDR");
					}
				}
				if (node != null)
				{
					// The stored text is returned as found. No length or format check is applied
					// on the way out.
					result = string.Copy(node.InnerText);
					return result;
				}
			}
			catch (Exception error)
			{
				BluetoothNative.WriteErrorLog(error.Message, error.StackTrace);
			}
			// This value is returned when loading fails or the node still cannot be found.
			result = "00:00:00:00:00:00";
			return result;
		}

		/// <summary>
		/// A missing field and a failed read both return an empty string, so callers cannot tell
		/// them apart.
		/// </summary>
		internal static string GetPhoneField(string field)
		{
			XmlDocument doc;
			string path;
			XmlNode node;
			string result;
			doc = null;
			node = null;
			try
			{
				path = BluetoothXmlStore.GetXmlFilePath();
				doc = new XmlDocument();
				doc.Load(path);
				node = null;
				try
				{
					// An invalid field expression throws an XPathException that skips the inner
					// catch. The outer catch then logs it and the method returns empty, leaving
					// the file untouched.
					node = doc.SelectSingleNode(string.Concat("APPDATA/DEVICES/PHONES/DEFAULT/", field));
				}
				catch (Exception corruptError) when (!(corruptError is System.Xml.XPath.XPathException))
				{
					CFTools.writeError(string.Concat("Bluetooth XML FIle is Corrupt, ", corruptError.Message), corruptError.StackTrace);
					File.Delete(path);
					path = BluetoothXmlStore.GetXmlFilePath();
					doc.Load(path);
					node = doc.SelectSingleNode(string.Concat("APPDATA/DEVICES/PHONES/DEFAULT/", field));
				}
				if (node == null)
				{
					result = "";
					return result;
				}
				result = string.Copy(node.InnerText);
				return result;
			}
			catch (Exception error)
			{
				BluetoothNative.WriteErrorLog(error.Message, error.StackTrace);
			}
			result = string.Empty;
			return result;
		}

		/// <summary>
		/// Always returns the path, even when creating or checking the file failed. In that case,
		/// the caller's Load fails into its own catch.
		/// </summary>
		private static string GetXmlFilePath()
		{

			XmlNode node;
			XmlDocument doc;
			StreamWriter rebuildWriter, createWriter;
			string content;
			FileStream rebuildStream;
			FileStream createStream = null;
			createWriter = null;
			node = null;
			doc = null;
			rebuildStream = null;
			rebuildWriter = null;
			content = null;

			// The Bluetooth subfolder is not created here. If it does not exist, creating the file
			// throws, and the error is logged below.
			string path = string.Concat(CFTools.AppDataPath, "\\Bluetooth\\bluetooth.xml");
			try
			{
				// This branch runs on every call, whatever the value of fileChecked. That is how
				// deleting the file in a caller's recovery path leads to a fresh template here.
				if (!File.Exists(path))
				{
					// The file is first created empty, then filled with the template through a
					// separate ASCII writer.
					createStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Write);
					createStream.Close();
					createWriter = new StreamWriter(path, false, Encoding.ASCII);
					createWriter.Write(defaultXml);
					createWriter.Close();
				}
				if (!fileChecked && File.Exists(path))
				{
					node = null;
					doc = new XmlDocument();
					// A file that is not well-formed XML throws here. It goes to the outer catch
					// and is not rebuilt by this check, but fileChecked still becomes true.
					doc.Load(path);
					try
					{
						node = doc.SelectSingleNode("APPDATA/DEVICES/PHONES/DEFAULT/BDADDR");
					}
					catch (Exception)
					{
						node = null;
					}
					// A document that loads but lacks the phone address element is emptied and
					// rewritten from the template, so all other stored values are lost.
					if (node == null)
					{
						rebuildStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Write);
						rebuildStream.Close();
						rebuildWriter = new StreamWriter(path, false, Encoding.ASCII);
						try
						{
							node = doc.SelectSingleNode("APPDATA/DEVICES/PHONES/DEFAULTBDADDR");
							content = node == null ? defaultXml : defaultXml.Replace("00:00:00:00:00:00", node.InnerText);
							rebuildWriter.Write(content);
						}
						catch (Exception)
						{
						}
						rebuildWriter.Close();
					}
				}
			}
			catch (Exception error)
			{
				BluetoothNative.WriteErrorLog(error.Message, error.StackTrace);
			}
			// Set after the try as well as on failure, so a failed first check is not repeated.
			fileChecked = true;

			return path;
		}
	}
}
