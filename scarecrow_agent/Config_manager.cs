/*
 * Loads an XML configuration from disk and reads two lists from it: process names, and registry
 * keys as root/name pairs. load_config must succeed before the getters return anything. Until then
 * the document is empty, so both getters return empty lists. An entry with a missing or extra name
 * is logged as a warning and skipped, and the rest of the list is still read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace scarecrow_agent
{
    public partial class Config_manager
    {

        private const string DEFAULT_CONFIG_FILE = @"C:\Program Files\TelvoVik\scarecrow_conf.xml";

        public Config_manager()
        {
            xml_config = new XmlDocument();
        }
        ~Config_manager()
        {

        }

        /**
         * Load the configuration file.
         * If a alternate config file is provided as an argument, it loads
         * that instead.
         **/
        public Boolean load_config(string config_file = DEFAULT_CONFIG_FILE)
        {
            // The message is logged before the null check, so an explicit null argument is logged
            // as it is and then replaced by the default path.
            Scarecrow_agent.my_scarecrow.LogOutput(this, "Loading Config file from " + config_file, Scarecrow.LogLevelType.Information);

            if (config_file == null)
                config_file = DEFAULT_CONFIG_FILE;

            if(File.Exists(config_file))
            {
                // Malformed XML makes Load throw. Only a missing file returns false.
                xml_config.Load(config_file);
                return true;
            }
            else
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, "Error loading config file, not found.", Scarecrow.LogLevelType.Error);
                return false;
            }

        }


        /**
         * Open the config xml and loop through each process name and returns it
         **/
        public List<string> get_process_names()
        {
            var process_Nodes = xml_config.GetElementsByTagName("process");
            var return_lst = new List<string>();

            foreach (XmlNode node in process_Nodes)
            {
                var names_nodes = node.SelectNodes("name");

                // Each process element needs exactly one direct name child. For example,
                // <process><name>a</name><name>b</name></process> is skipped with a warning, and
                // so is a process with no name.
                if (names_nodes == null || names_nodes.Count != 1)
                {
                    Scarecrow_agent.my_scarecrow.LogOutput(this, "No processes were found in the config file", Scarecrow.LogLevelType.Warning);
                    continue;
                }
                else
                {
                    var process_name = names_nodes.Item(0).InnerText;
                    // Duplicate names are kept, in document order.
                    return_lst.Add(process_name);
                }
            }
            return return_lst;
        }

        /**
         * Open the config xml and loop through each registry name and returns it
         **/
        public List<KeyValuePair<string, string>> get_registry_keys()
        {
            var registry_nodes = xml_config.GetElementsByTagName("registry_key");
            var return_lst = new List<KeyValuePair<string, string>>();

            foreach (XmlNode node in registry_nodes)
            {
                var name_node = node.SelectSingleNode("name");
                var root_node = node.SelectSingleNode("root");

                // The entry is skipped only when it has no name child or no root child. Other
                // registry_key elements are still read.
                if (name_node == null || root_node == null)
                {
                    Scarecrow_agent.my_scarecrow.LogOutput(this, "No registry keys were found in the config file", Scarecrow.LogLevelType.Warning);
                    continue;
                }
                else
                {
                    string key_root = root_node.InnerText;
                    string key_name = name_node.InnerText;

                    // Key holds the root text and Value the name text. For example, root "R" and
                    // name "SOFTWARE\X" give ("R", "SOFTWARE\X"). When there are several name or
                    // root children, the first one is used.
                    var kv = new KeyValuePair<string, string>(key_root, key_name);
                    return_lst.Add(kv);
                }
            }
            return return_lst;
        }
    }

}
