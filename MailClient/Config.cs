using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Drawing;

namespace MailClient
{
	/// <summary> Object for storing configuration options. </summary>
	[Serializable()]
	public class Config
	{
		/// <summary> The path of the default file in which to save the Config object. </summary>
		private static string configFilePath = Base.basePath + @"\" + FILENAME;
		
		/// <summary> Name of the default config file. </summary>
		private const string FILENAME ="config.dat";
		
		/// <summary> True if multi-part html messages are to be allowed. </summary>
		public bool allowMultiPartHtml;
		
		/// <summary> True if the "bcc" field should be used. </summary>
		public bool useBcc;
		
		/// <summary> True if the original message is to be included when replying. </summary>
		public bool replyWithMessage = true;
		
		/// <summary> True if the original message is to be indented when replying. </summary>
		public bool indentQuotedText = true;
		
		/// <summary> True if sent mail should be saved to the Sent Items folder. </summary>
		public bool saveSentItems = true;
		
		/// <summary> True if Quoted Printable encoding should be used. </summary>
		public bool useQuotedPrintable = true;
		
		/// <summary> True if deleted mail should be save to the Deleted Items Folder. </summary>
		public bool useDeletedItemsFolder = true;
		
		/// <summary> True if HTML messages are to be allowed. </summary>
		public bool allowHtml = true;

		/// <summary> True if the mailbox should be used. </summary>
		public bool useMailBox = true;

		/// <summary> Password for accessing all email accounts. </summary>
		public string password = "";
		
		/// <summary> Font to use with the edit message window. </summary>
		public Font messageFont = new Font("Arial", 12);
		
		/// <summary> Font to use with the printer. </summary>
		public Font printerFont = new Font("Arial", 12);
		
		/// <summary> The path to the top level directory. </summary>
		public string mailDirPath = "";
		
		
		/// <summary> Reads the default configuration file and returns a Config object. </summary>
		public static Config Read()
		{
			BinaryFormatter binaryFormatter = new BinaryFormatter();
			// The binder allows only Config, Font and the Font enum types, so any other type in
			// the file fails to load and defaults are used.
			binaryFormatter.Binder = new ConfigBinder();
			Stream stream = null;
			Config config;
			try
			{
				stream = new FileStream(configFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
				config = (Config)binaryFormatter.Deserialize(stream);
				// The file stores the encoded password; it is decoded here, and Write encodes it
				// again.
				config.password = Base.codecs.DecodePasswordString(config.password);
			}
			catch
			{
				// A missing, unreadable or rejected file gives default settings with no error
				// shown.
				config = new Config();
			}
			finally
			{
				if(stream!=null)
				{
					stream.Close();
				}
			}
			return config;
		}
	
		/// <summary> Saves a config object to disk. </summary>
		public static void Write(Config config)
		{
			BinaryFormatter binaryFormatter = new BinaryFormatter();
			Stream stream = null;
			string password = config.password;
			try
			{
				if(config.password.Length>0)
				{
					// The encoded password is written, and the caller's object gets its own back
					// below, so a later Write encodes it once again.
					config.password = Base.codecs.EncodePasswordString(config.password);
				}
				stream = new FileStream(configFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
				binaryFormatter.Serialize(stream, config);
			}
			finally
			{
				config.password = password;
				if(stream!=null)
				{
					stream.Close();
				}
			}
		}
		
		/// <summary> Restricts deserialization to the types a configuration file may contain. </summary>
		private sealed class ConfigBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if(typeName == typeof(Config).FullName)
					return typeof(Config);
				if(typeName == typeof(Font).FullName)
					return typeof(Font);
				if(typeName == typeof(FontStyle).FullName)
					return typeof(FontStyle);
				if(typeName == typeof(GraphicsUnit).FullName)
					return typeof(GraphicsUnit);
				// The exception is caught in Read, which then falls back to a new Config.
				throw new SerializationException("Unexpected type in configuration file: " + typeName);
			}
		}
	}
}
