using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;


using Scarecrow;


namespace scarecrow_agent
{
    [SupportedOSPlatform("windows")]
    public class Registry_manager
    {

        private List<string> scarecrow_registry_entries;
        private List<string> scarecrow_registry_cleanup_list;

        public Registry_manager()
        {
            scarecrow_registry_entries = new List<string>();
            scarecrow_registry_cleanup_list = new List<string>();
        }

        ~Registry_manager()
        {

        }



        public bool create_registry_key(string registry_root, string new_registry_key)
        {
            Scarecrow_agent.my_scarecrow.LogOutput(this,$"Creating {registry_root} :: {new_registry_key}", LogLevelType.Information);
			bool rc;
			if (registry_root == "HKEY_LOCAL_MACHINE")
			{

                // Needed for when we delete the keys later. The deletion function only removes the tree starting at the top.
                // If we dont know if others exist at a root level after a delete, we could delete other junk
                // so check if a subkey exists before we create it. if it does, this branch first one we hit should be the one
                // where a tree didnt exist beforehand, but we made it

                string[] split_strings= new_registry_key.Split('\\', StringSplitOptions.RemoveEmptyEntries);

                string current_key = "";
                int i = 0;
                foreach (string reg_key in split_strings)
                {
                    if (i == 0)
                    {
                        current_key = current_key + reg_key;
                    }
                    else
                    {
                        current_key = $"{current_key}\\\\{reg_key}";
                    }

                    if (Registry.LocalMachine.OpenSubKey(current_key, false) == null)
                    {
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"The new root for this key is: {current_key}. Adding it to post cleanup list", LogLevelType.Debug);
                        scarecrow_registry_cleanup_list.Add(current_key);
                        break;
                    }
                    i++;
                }

                try
				{
					Registry.LocalMachine.CreateSubKey(new_registry_key, true).Close();
                    scarecrow_registry_entries.Add(new_registry_key);
					rc = true;
				}
				catch (Exception e)
				{
                    Scarecrow_agent.my_scarecrow.LogOutput(this, $"Unable to create registry key {new_registry_key}:: {e}", LogLevelType.Error);
					rc = false;
				}
			}
			else
			{
                Scarecrow_agent.my_scarecrow.LogOutput(this,$"{registry_root}:: Registry root type unknown", LogLevelType.Error);
                return false;
			}

			return rc;
		}


        public bool delete_all_registry_keys()
        {
            Scarecrow_agent.my_scarecrow.LogOutput(this,"Removing all registry entries", LogLevelType.Information);

            foreach (string registry_parent in scarecrow_registry_cleanup_list)
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this,"Deleding tree starting with " + registry_parent, LogLevelType.Debug);
                delete_registry_key("HKEY_LOCAL_MACHINE", registry_parent);
            }
  
            scarecrow_registry_entries.Clear();
            scarecrow_registry_cleanup_list.Clear();
            return true;
        }


        public List<string> get_running_registry_artifacts()
        {
            return scarecrow_registry_entries;
        }

        /////////////  PRIVATE  //////////////////////


        private bool delete_registry_key(string registry_root, string registry_key)
		{
            bool rc;
            if (registry_root == "HKEY_LOCAL_MACHINE")
			{
				try
				{
					Registry.LocalMachine.DeleteSubKeyTree(registry_key, true);
					rc = true;
					} catch (Exception e) {
                        Scarecrow_agent.my_scarecrow.LogOutput(this, $"Unable to delete registry key:: {e}", LogLevelType.Error);
                        rc = false;
                    }
            }
			else
			{
                Scarecrow_agent.my_scarecrow.LogOutput(this, "Delete_registry_key() Registry root unknow", LogLevelType.Error);
                return false;
			}
			return rc;
		}
    }
}
