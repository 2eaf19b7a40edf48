// Stand-in for the maker's ElredorEPLibrary, which no registry serves: the ConfigurationManager
// members that CopyFactData calls, reading database passwords from the EP configuration file.
using System.Collections.Generic;
using System.Xml;

namespace ElredorEPLibrary {
   public class ConfigurationManager {
      public static ConfigurationManager Instance { get; } = new ConfigurationManager();

      string path;
      XmlDocument document;

      /// <summary>
      /// Loads the configuration file; a missing file throws a FileNotFoundException naming it.
      /// </summary>
      public void Initialize(string path) {
         XmlDocument loaded = new XmlDocument();
         loaded.Load(path);
         this.path = path;
         document = loaded;
      }

      /// <summary>
      /// The text of the file's Password element with this user and key.
      /// </summary>
      public string PasswordForKey(string user, string key) {
         foreach (XmlElement entry in document.GetElementsByTagName("Password")) {
            if (entry.GetAttribute("user") == user && entry.GetAttribute("key") == key) {
               return entry.InnerText;
            }
         }
         throw new KeyNotFoundException("No password for user " + user + " under key " + key + " in " + path);
      }
   }
}
