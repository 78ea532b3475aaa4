using System;
using System.Linq;
using System.Threading.Tasks;
using Scarecrow;
using Serilog;
using Serilog.Events;

namespace Scarecrow
{
    public enum LogLevelType
    {
        Debug,
        Information,
        Warning,
        Error
    }
}

namespace scarecrow_agent
{
    public class Scarecrow_agent
    {
        public const string SCARECROW_VERSION = "1.0.0";

        public static Scarecrow_agent my_scarecrow = new Scarecrow_agent();

        public Config_manager config_manager;
        public Metrics_manager metrics_manager;
        public Process_manager process_manager;
        public Registry_manager registry_manager;
        public License_manager license_manager;

        public bool is_running;

        public Scarecrow_agent()
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();

            config_manager = new Config_manager();
            metrics_manager = new Metrics_manager();
            process_manager = new Process_manager();
            registry_manager = new Registry_manager();
            license_manager = new License_manager();
            is_running = false;
        }

        public static async Task Main(string[] args)
        {
            // args[0], when given, is the config file to use instead of the installed one
            my_scarecrow.config_manager.load_config(args.ElementAtOrDefault(0));

            my_scarecrow.metrics_manager.init_device_ids();
            // the check-in goes on in the background, it does not hold the start up
            _ = my_scarecrow.metrics_manager.report_metric_data();

            Autostart.cleanup_old_scarecrow_autostart_task();

            my_scarecrow.LogOutput(my_scarecrow, "IPC server waiting for connections", LogLevelType.Information);
            await new Ipc_server().ipc_start();
        }

        /**
         * Start every process and create every registry key of the config
         **/
        public void start()
        {
            foreach (string process_name in config_manager.get_process_names())
            {
                process_manager.start_new_process(process_name);
            }
            foreach (var registry_key in config_manager.get_registry_keys())
            {
                registry_manager.create_registry_key(registry_key.Key, registry_key.Value);
            }
            is_running = true;
        }

        /**
         * Stop every process and remove every registry key that start() made
         **/
        public void stop()
        {
            process_manager.stop_all_processes();
            registry_manager.delete_all_registry_keys();
            is_running = false;
        }

        public void LogOutput(object source, string message, LogLevelType level)
        {
            // the message is plain text, not a template
            Log.Write(Enum.Parse<LogEventLevel>(level.ToString()), "{source:l}: {message:l}", source.GetType().Name, message);
        }
    }
}
