using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace InGameCommonLibrary
{
    /// <summary>
    /// A game the overlay supports, as Supports.xml names it.
    /// </summary>
    public class SupportedGame
    {
        public string Name { get; set; }
        public string ProcessFileName { get; set; }
        public int DirectXVersion { get; set; }
    }

    public class SupportedGameCollection : List<SupportedGame>
    {
        public const string FileName = "Supports.xml";

        /// <summary>
        /// Reads the Game elements of Supports.xml. FileNotFoundException when the file is not
        /// there, FileLoadException when it can't be read.
        /// </summary>
        public static SupportedGameCollection Load(string directory)
        {
            var file = Path.Combine(directory ?? "", FileName);
            if (directory == null || !File.Exists(file))
            {
                throw new FileNotFoundException("Supported games are not found.", file);
            }
            try
            {
                var doc = new XmlDocument();
                doc.Load(file);
                var games = new SupportedGameCollection();
                foreach (XmlElement game in doc.GetElementsByTagName("Game"))
                {
                    games.Add(new SupportedGame
                    {
                        Name = game.GetAttribute("name"),
                        ProcessFileName = game.GetAttribute("process"),
                        DirectXVersion = int.Parse(game.GetAttribute("directx"))
                    });
                }
                return games;
            }
            catch (Exception e)
            {
                throw new FileLoadException("Supported games can't be read.", file, e);
            }
        }
    }
}
