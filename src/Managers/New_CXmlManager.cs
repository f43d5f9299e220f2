/*
 * Opens GameList.xml under TemplatePath and rejects it unless its version attribute equals
 * GameListVersion; SetupTemplates is the entry point for this reading.
 */
using static Retro.Misc;
using System;
using System.Xml;

namespace Retro.Managers
{
	internal class New_CXmlManager
	{
		private int GameListVersion = 4;

		/// <summary>
		/// Resolves paths only against the file system under TemplatePath.
		/// </summary>
		private XmlReader GetReader(string Path)
		{ return XmlReader.Create(TemplatePath + Path); }

		public void SetupTemplates(uint MreaVersion)
		{
			ReadGameList(MreaVersion);
		}

		private void ReadGameList(uint MreaVersion)
		{
			//Read game list
			using (XmlReader Reader = GetReader(GameListPath))
			{
				//GameList node
				Reader.ReadToFollowing("GameList");
				// Convert.ToInt32 turns a missing attribute into 0, which also fails the check and
				// throws.
				if (Convert.ToInt32(Reader.GetAttribute("version")) != GameListVersion) { throw new Exception("GameList.xml version not supported!"); }

				//game nodes
				while (Reader.Read())
				{
				}
				Reader.ReadToFollowing("game");
			}
		}

		public static string TemplatePath = "Templates/";
		public static bool EmbeddedTemplates = false;

		private static string GameListPath = "GameList.xml";
	}
}
