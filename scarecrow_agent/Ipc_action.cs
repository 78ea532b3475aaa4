namespace scarecrow_agent
{
    // The actions of the IPC protocol, as the GUI's Ipc_handler sends them
    static class Ipc_action
    {
        public const string ping = "ping";
        public const string start = "start";
        public const string stop = "stop";
        public const string is_running = "is_running";
        public const string exit = "exit";
        public const string list_processes = "list_processes";
        public const string list_registry = "list_registry";
        public const string get_version = "get_version";
        public const string get_license_level = "get_license_level";
        public const string get_license_type = "get_license_type";
        public const string get_license_issued_to = "get_license_issued_to";
        public const string get_license_token = "get_license_token";
        public const string set_license_token = "set_license_token";
        public const string is_autostart_enabled = "is_autostart_enabled";
        public const string set_autostart_on = "set_autostart_on";
        public const string set_autostart_off = "set_autostart_off";
        public const string response = "response";
    }

    static class Ipc_message_type
    {
        public const string request = "request";
        public const string response = "response";
    }
}
